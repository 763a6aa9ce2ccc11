/*
 * Runs a small traced application. Main fills an in-memory SQLite table, starts a local HTTP
 * listener, sends two requests to ItemsController through the Web API hook, and then makes one
 * query outside any request. Each call that a profiler would rewrite goes through a section hook
 * instead, with CallSite's opcode, token and MVID address. Database and ListenerUrl are static
 * state that Main sets before any action reads them. Get() drives the DbCommand, IDbCommand, data
 * adapter and HttpMessageHandler hooks; Get(int) drives the HttpClientHandler hook.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Routing;
using CaldeDor.Trace.Sections;
using Mono.Data.Sqlite;

namespace CaldeDor.Trace.Example
{
    /// <summary>
    /// A small traced application. Where the native profiler would have rewritten a call site, this
    /// program calls the hook itself, with the call's opcode, metadata token and MVID address.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// An in-memory SQLite database lives only while its connection is open, so this one
        /// connection is opened once and shared by every query.
        /// </summary>
        public static SqliteConnection Database;
        /// <summary>
        /// Set by StartListener; both actions build their outgoing URLs from it, so it must be set
        /// before the first Send.
        /// </summary>
        public static string ListenerUrl;

        public static void Main()
        {
            Database = new SqliteConnection("Data Source=:memory:");
            Database.Open();
            // Inserts three rows with ids 1 to 3, so COUNT(*) later gives 3 and the LIKE 's%'
            // count gives 1 (saw).
            new SqliteCommand("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT); " +
                              "INSERT INTO items (name) VALUES ('hammer'), ('saw'), ('drill');", Database).ExecuteNonQuery();

            using (var listener = StartListener())
            {
                // There is no id segment, so the route gives only controller=items and the
                // parameterless Get is chosen; the query values match no parameter.
                Send("http://localhost/api/items?category=tools&page=2&sort=name");
                // The id segment 99 selects Get(int id). Its lookup to /items/99 gets 404 from the
                // listener, so this prints 404 and the not-found text.
                Send("http://localhost/api/items/99");

                // A DB call made outside any request.
                var count = new SqliteCommand("SELECT COUNT(*) FROM items", Database);
                // Prints 3, the number of rows inserted above.
                Console.WriteLine("outside a request: " + DbCommandSection.ExecuteScalar(count, CallSite.Callvirt,
                    CallSite.Token(typeof(DbCommand), "ExecuteScalar"), CallSite.Mvid(typeof(DbCommand))) + " items");
                // Stopping makes IsListening false for the accept loop before the using block
                // disposes the listener.
                listener.Stop();
            }
        }

        /// <summary>
        /// Answers /ok with 200 and any other path with 404, on a free loopback port.
        /// </summary>
        public static HttpListener StartListener()
        {
            // Binding to port 0 lets the OS choose a free loopback port. The probe is stopped at
            // once so that HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            ListenerUrl = "http://localhost:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(ListenerUrl);
            listener.Start();
            // Serves one request at a time on a pool thread; GetContext blocks until a request
            // arrives.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // The query string is not part of AbsolutePath, so the ping to ok?from=example
                    // still counts as /ok and gets 200 with pong.
                    var found = context.Request.Url.AbsolutePath == "/ok";
                    var body = Encoding.UTF8.GetBytes(found ? "pong" : "no such path");
                    context.Response.StatusCode = found ? 200 : 404;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        private static void Send(string url)
        {
            // Blocks on the task with Result, so a failure inside the action surfaces here as an
            // AggregateException.
            var response = Execute(new ItemsController(), url).Result;
            Console.WriteLine(url + " -> " + (int)response.StatusCode + " " + response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Sends a GET request to the controller through the Web API hook, as the rewritten call
        /// site in Web API's dispatcher would, with a real HttpControllerContext.
        /// </summary>
        public static Task<HttpResponseMessage> Execute(ApiController controller, string url)
        {
            // Builds a fresh configuration for each request, with one route whose id is optional:
            // /api/items gives controller=items, and /api/items/99 adds id=99.
            var config = new HttpConfiguration();
            config.Routes.MapHttpRoute("default", "api/{controller}/{id}", new { id = RouteParameter.Optional });
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Host = "localhost";
            request.Headers.Add("X-User-Ticket", "ticket-7");
            request.SetConfiguration(config);
            var routeData = config.Routes.GetRouteData(request);
            // Drops the id value when the URL has none, so action selection sees no id and picks
            // Get().
            routeData.RemoveOptionalRoutingParameters();
            request.SetRouteData(routeData);
            // Fills the descriptor and controller the way Web API's dispatcher would; the
            // controller name from the route is "items".
            var context = new HttpControllerContext(config, routeData, request)
            {
                ControllerDescriptor = new HttpControllerDescriptor(config, (string)routeData.Values["controller"], controller.GetType()),
                Controller = controller
            };

            // Passes null where the CancellationToken argument goes, plus the token of
            // IHttpController.ExecuteAsync and the MVID of its module. The cast restores the task
            // type that ExecuteAsync returns.
            return (Task<HttpResponseMessage>)AspNetWebApi2Section.ExecuteAsync(controller, context, null, CallSite.Callvirt,
                CallSite.Token(typeof(IHttpController), "ExecuteAsync", typeof(HttpControllerContext), typeof(CancellationToken)),
                CallSite.Mvid(typeof(IHttpController)));
        }
    }

    public class ItemsController : ApiController
    {
        public async Task<IHttpActionResult> Get()
        {
            // Because PostAction sits in finally, it runs whether the action returns or throws.
            HookMethodSection.PreAction("CaldeDor.Trace.Example.ItemsController.Get");
            try
            {
                var names = new StringBuilder();
                var select = new SqliteCommand("SELECT name FROM items ORDER BY id", Program.Database);
                // Type.EmptyTypes makes Token pick the parameterless ExecuteReader overload; the
                // hook's result is cast back to DbDataReader.
                using (var reader = (DbDataReader)DbCommandSection.ExecuteReader(select, CallSite.Callvirt,
                    CallSite.Token(typeof(DbCommand), "ExecuteReader", Type.EmptyTypes), CallSite.Mvid(typeof(DbCommand))))
                {
                    while (reader.Read())
                    {
                        // Builds "hammer saw drill " in id order, with a space after each name.
                        names.Append(reader.GetString(0)).Append(' ');
                    }
                }

                // Declared as IDbCommand so the call goes through the IDbCommand hook and token,
                // not DbCommand's.
                IDbCommand countCommand = new SqliteCommand("SELECT COUNT(*) FROM items WHERE name LIKE 's%'", Program.Database);
                var count = IDbCommandSection.ExecuteScalar(countCommand, CallSite.Callvirt,
                    CallSite.Token(typeof(IDbCommand), "ExecuteScalar"), CallSite.Mvid(typeof(IDbCommand)));

                var dataSet = new DataSet();
                var adapter = new SqliteDataAdapter("SELECT id, name FROM items", Program.Database);
                // Fill(DataSet) loads all three rows into dataSet.Tables[0].
                DataAdapterSection.Fill(adapter, dataSet, CallSite.Callvirt,
                    CallSite.Token(typeof(DbDataAdapter), "Fill", typeof(DataSet)), CallSite.Mvid(typeof(DbDataAdapter)));

                var handler = new HttpClientHandler();
                var ping = new HttpRequestMessage(HttpMethod.Get, Program.ListenerUrl + "ok?from=example");
                // SendAsync on HttpMessageHandler is protected internal and this class could not
                // call it directly; the hook makes the call, and the ping to /ok returns pong.
                var pong = await (Task<HttpResponseMessage>)HttpMessageHandlerSection.HttpMessageHandler_SendAsync(
                    handler, ping, null, CallSite.Callvirt,
                    CallSite.Token(typeof(HttpMessageHandler), "SendAsync", typeof(HttpRequestMessage), typeof(CancellationToken)),
                    CallSite.Mvid(typeof(HttpMessageHandler)));

                // With the data above this reads "hammer saw drill | 1 with s | 3 rows filled |
                // pong".
                return Ok(names + "| " + count + " with s | " + dataSet.Tables[0].Rows.Count + " rows filled | " +
                          await pong.Content.ReadAsStringAsync());
            }
            finally
            {
                HookMethodSection.PostAction();
            }
        }

        public async Task<IHttpActionResult> Get(int id)
        {
            var handler = new HttpClientHandler();
            var lookup = new HttpRequestMessage(HttpMethod.Get, Program.ListenerUrl + "items/" + id);
            // Uses HttpClientHandler's own SendAsync token and module, unlike Get(), so the other
            // SendAsync hook is exercised.
            var answer = await (Task<HttpResponseMessage>)HttpMessageHandlerSection.HttpClientHandler_SendAsync(
                handler, lookup, null, CallSite.Callvirt,
                CallSite.Token(typeof(HttpClientHandler), "SendAsync", typeof(HttpRequestMessage), typeof(CancellationToken)),
                CallSite.Mvid(typeof(HttpClientHandler)));
            // Passes the listener's status on, so any id gives 404 with this text.
            return Content(answer.StatusCode, "item " + id + " not found");
        }
    }
}
