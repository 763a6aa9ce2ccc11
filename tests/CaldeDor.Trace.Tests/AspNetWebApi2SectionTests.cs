/*
 * Tests that run OrdersController through Program.Execute and check both the response and the text
 * Traced.Output returns for the request. The parameterless Get runs one traced SQL count, so a
 * plain request should write exactly two lines: the root Httpc line and one DBSql line indented
 * two spaces as its child. Get(id) throws for 0 and answers 404 for any other id. Each test that
 * changes Settings.Instance does so inside a SettingsScope, then checks for error marks, parameter
 * and header messages, or no output when the section is disabled.
 */
using System;
using System.Data.Common;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Example;
using CaldeDor.Trace.Sections;
using Mono.Data.Sqlite;
using Xunit;

namespace CaldeDor.Trace.Tests
{
    /// <summary>
    /// The tests expect the count from Get to be 2, the number of rows in the items table of the
    /// database Traced.OpenDatabase opens.
    /// </summary>
    public class OrdersController : ApiController
    {
        public IHttpActionResult Get()
        {
            using (var connection = Traced.OpenDatabase())
            {
                return Ok(Traced.ExecuteScalar(new SqliteCommand("SELECT COUNT(*) FROM items", connection)));
            }
        }

        /// <summary>
        /// Id 0 drives the exception path and any other id drives the 404 path, so one action
        /// covers both error tests.
        /// </summary>
        public IHttpActionResult Get(int id)
        {
            if (id == 0)
            {
                throw new InvalidOperationException("order 0 is broken");
            }

            return Content(HttpStatusCode.NotFound, "no order " + id);
        }
    }

    public class AspNetWebApi2SectionTests
    {
        /// <summary>
        /// Out parameters cannot be used inside a lambda, so the response is caught in a local and
        /// copied to the out parameter after Output returns.
        /// </summary>
        private static string Execute(string url, out HttpResponseMessage response)
        {
            HttpResponseMessage answer = null;
            var written = Traced.Output(async () => answer = await Program.Execute(new OrdersController(), url));
            response = answer;
            return written;
        }

        [Fact]
        public async Task RequestIsWrittenAsOneTransactionWithTheActionsStepsNested()
        {
            HttpResponseMessage response;
            var written = Execute("http://localhost/api/Orders?Page=2", out response);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("2", await response.Content.ReadAsStringAsync());
            // Splitting on NewLine with RemoveEmptyEntries drops the trailing empty entry, so the
            // count is only the written lines.
            var lines = written.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            // The written URL is lower-cased, so "Orders?Page=2" appears as "orders?page=2". Only
            // the start is compared because the Elapsed value changes from run to run.
            Assert.StartsWith("Httpc HttpUrl=http://localhost/api/orders?page=2 HttpMethod=GET HttpRequestHeadersHost=localhost " +
                              "HttpRequestIpAddr=localhost Elapsed=", lines[0]);
            Assert.StartsWith("  DBSql OutHost=:memory: DbType=sqlite SqlQuery=SELECT COUNT(*) FROM items", lines[1]);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ErrorStatusMarksTheRootAndAddsTheBodyWhileEnabled(bool enabled)
        {
            using (new SettingsScope())
            {
                Settings.Instance.TransactionStatusErrorEnable = enabled;
                HttpResponseMessage response;
                var written = Execute("http://localhost/api/orders/9", out response);

                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                // With the setting on, the first line, the root, carries the 404 as an error, and
                // the body "no order 9" is written as a Msg step marked Error=True. With it off,
                // neither appears.
                Assert.Equal(enabled, written.Split('\n')[0].Contains(" Error=True ErrorMsg=HTTP Status Code 404 "));
                Assert.Equal(enabled, written.Contains("  Msg MessageHash=Content MessageDesc=\"no order 9\" Error=True"));
            }
        }

        [Fact]
        public void ThrowingControllerIsRecordedOnTheRootAndTheSameExceptionReachesTheCaller()
        {
            // Record.ExceptionAsync catches what Execute throws, so the test can check both the
            // exception and the text written before it.
            Exception thrown = null;
            var written = Traced.Output(async () =>
                thrown = await Record.ExceptionAsync(() => Program.Execute(new OrdersController(), "http://localhost/api/orders/0")));

            Assert.IsType<InvalidOperationException>(thrown);
            Assert.Equal("order 0 is broken", thrown.Message);
            Assert.Contains(" Error=True ErrorMsg=order 0 is broken ErrorType=System.InvalidOperationException ", written);
        }

        /// <summary>
        /// In the first case the keys match case-insensitively and come out in URL order with q
        /// skipped: "page=2&amp;sort=name". The "/api/customers" prefix does not fit "/api/orders",
        /// so no step is written. An empty key string splits to no keys, so no pair matches and no
        /// step is written.
        /// </summary>
        [Theory]
        [InlineData("", "Page,SORT", "page=2&sort=name")]
        [InlineData("/api/customers", "page", null)]
        [InlineData("", "", null)]
        public void ParameterStepHoldsTheConfiguredKeysOfMatchingUrls(string prefix, string keys, string parameters)
        {
            using (new SettingsScope())
            {
                Settings.Instance.ProfileHttpParameterEnabled = true;
                Settings.Instance.ProfileHttpParameterUrlPrefix = prefix;
                Settings.Instance.ProfileHttpParameterKeys = keys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                HttpResponseMessage response;
                var written = Execute("http://localhost/api/orders?page=2&q=x&sort=name", out response);

                var line = "  Msg MessageHash=Parameter MessageDesc=" + parameters + " ";
                Assert.Equal(parameters != null, written.Contains(line));
                // The second check also rules out a Parameter message in any other form when none
                // is expected.
                Assert.Equal(parameters != null, written.Contains("MessageHash=Parameter"));
            }
        }

        [Fact]
        public void HeadersAndUserTicketGoOnTheRootWhenTheirSettingsAreOn()
        {
            using (new SettingsScope())
            {
                Settings.Instance.ProfileHttpHeaderEnabled = true;
                Settings.Instance.TraceUserEnabled = true;
                Settings.Instance.TraceUserUsingIP = false;
                Settings.Instance.TraceUserHeaderTicket = "X-User-Ticket";
                HttpResponseMessage response;
                var written = Execute("http://localhost/api/orders", out response);

                // The headers are written as "Name=value" joined by ", ", and the X-User-Ticket
                // header comes after Host.
                Assert.StartsWith("Httpc MessageHash=AspNetWebApi2Section MessageDesc=Host=localhost, X-User-Ticket=ticket-7 ", written);
                // With TraceUserUsingIP off, the user id is expected to be the ticket header's
                // value rather than an address.
                Assert.Contains(" UserId=ticket-7 ", written);
            }
        }

        [Fact]
        public async Task DisabledSectionGivesTheResponseAndNoTransaction()
        {
            using (new SettingsScope())
            {
                Settings.Instance.DisabledSections = new[] { "AspNetWebApi2" };
                HttpResponseMessage response;
                var written = Execute("http://localhost/api/orders", out response);

                // The controller still answers normally while nothing at all is written.
                Assert.Equal("2", await response.Content.ReadAsStringAsync());
                Assert.Equal("", written);
            }
        }
    }
}
