/*
 * Tests for outbound HTTP calls made through HttpMessageHandlerSection against a local
 * HttpListener from Program.StartListener. Each call passes the handler, the request, an opcode, a
 * SendAsync token and a module id built by CallSite, the way a rewritten call site would. Inside
 * Traced.InTransaction, the step after the root is expected to be the Httpc step for the outbound
 * call. The tests cover the written URL, error statuses with the ignore list, failed connections,
 * and the calls that must add no second step.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Emit;
using CaldeDor.Trace.Example;
using CaldeDor.Trace.Sections;
using CaldeDor.Trace.Utils;
using Xunit;

namespace CaldeDor.Trace.Tests
{
    public class HttpMessageHandlerSectionTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test and disposes it afterward, so
        /// each test gets its own listener, which Dispose stops.
        /// </summary>
        private readonly HttpListener listener = Program.StartListener();

        public void Dispose()
        {
            listener.Stop();
        }

        /// <summary>
        /// A handler that answers 202 itself with no network call, used as a handler that is not an
        /// HttpClientHandler.
        /// </summary>
        private class AnswerHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Accepted));
            }
        }

        /// <summary>
        /// A subclass whose base call goes through the section with a plain call opcode, as it
        /// would appear inside an already traced outer SendAsync.
        /// </summary>
        private class ChainedHandler : HttpClientHandler
        {
            // The override's base call site, as the profiler rewrites it: call HttpClientHandler::SendAsync.
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return await (Task<HttpResponseMessage>)HttpMessageHandlerSection.HttpClientHandler_SendAsync(this, request, null,
                    (int)OpCodeValue.Call, CallSite.Token(typeof(HttpClientHandler), "SendAsync", typeof(HttpRequestMessage), typeof(CancellationToken)),
                    CallSite.Mvid(typeof(HttpClientHandler)));
            }
        }

        /// <summary>
        /// Routes a send through the section as a virtual call on HttpMessageHandler.
        /// GetAwaiter().GetResult() rethrows the task's own exception rather than an
        /// AggregateException.
        /// </summary>
        private static HttpResponseMessage Send(HttpMessageHandler handler, HttpRequestMessage request)
        {
            var task = (Task<HttpResponseMessage>)HttpMessageHandlerSection.HttpMessageHandler_SendAsync(handler, request, null, CallSite.Callvirt,
                CallSite.Token(typeof(HttpMessageHandler), "SendAsync", typeof(HttpRequestMessage), typeof(CancellationToken)),
                CallSite.Mvid(typeof(HttpMessageHandler)));
            return task.GetAwaiter().GetResult();
        }

        [Fact]
        public async Task HttpClientHandlerCallRecordsAnHttpcStepWithoutTheQuery()
        {
            HttpResponseMessage response = null;
            var transaction = Traced.InTransaction(() =>
            {
                var task = (Task<HttpResponseMessage>)HttpMessageHandlerSection.HttpClientHandler_SendAsync(new HttpClientHandler(),
                    new HttpRequestMessage(HttpMethod.Get, Program.ListenerUrl + "ok?token=secret"), null, CallSite.Callvirt,
                    CallSite.Token(typeof(HttpClientHandler), "SendAsync", typeof(HttpRequestMessage), typeof(CancellationToken)),
                    CallSite.Mvid(typeof(HttpClientHandler)));
                response = task.Result;
            });

            Assert.Equal("pong", await response.Content.ReadAsStringAsync());
            // The Httpc step other than the root is the outbound call.
            var step = transaction.Steps.Single(s => s.Type == PacketType.Httpc && s != transaction.TransactionStep);
            // The query string is dropped from the recorded URL.
            Assert.Equal(Program.ListenerUrl + "ok", step.HttpUrl);
            Assert.Equal("GET", step.HttpMethod);
            Assert.False(step.Error);
        }

        /// <summary>
        /// With an empty ignore entry, the entry's code is blank, so 404 counts as an error step
        /// under the call. "404:/missing" matches the code and the URL, so it is ignored. With the
        /// setting off, there is no error.
        /// </summary>
        [Theory]
        [InlineData(true, "", true)]
        [InlineData(true, "404:/missing", false)]
        [InlineData(false, "", false)]
        public void ErrorStatusOfAnOutboundCallAddsAnErrorStepWhileEnabledAndNotIgnored(bool enabled, string ignore, bool error)
        {
            using (new SettingsScope())
            {
                Settings.Instance.HttpcStatusErrorEnable = enabled;
                Settings.Instance.HttpcStatusIgnore = new[] { ignore };
                HttpResponseMessage response = null;
                var transaction = Traced.InTransaction(() =>
                    response = Send(new HttpClientHandler(), new HttpRequestMessage(HttpMethod.Get, Program.ListenerUrl + "missing")));

                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                // Steps[1] is the outbound call, added right after the root.
                var step = transaction.Steps[1];
                Assert.Equal(error, step.Error);
                Assert.Equal(error, transaction.Steps.Any(s => s.Type == PacketType.Error && s.Parent == step));
            }
        }

        [Fact]
        public void FailingCallIsRecordedAndTheSameExceptionReachesTheCaller()
        {
            // Stopping the listener first makes the connection fail, so the send throws.
            listener.Stop();
            Exception thrown = null;
            var transaction = Traced.InTransaction(() => thrown = Record.Exception(() =>
                Send(new HttpClientHandler(), new HttpRequestMessage(HttpMethod.Get, Program.ListenerUrl + "ok"))));

            // The exception arrives as HttpRequestException, not wrapped, and its full type name
            // is on the step.
            Assert.IsType<HttpRequestException>(thrown);
            Assert.Equal(typeof(HttpRequestException).FullName, transaction.Steps[1].ErrorType);
        }

        [Fact]
        public void OtherHandlersDiagnosticsRequestsAndChainedBaseCallsMakeNoSecondStep()
        {
            var url = Program.ListenerUrl + "ok";
            var diagnostics = new HttpRequestMessage(HttpMethod.Get, url);
            // This header marks the request as a diagnostics request, which the section is
            // expected not to record.
            diagnostics.Headers.Add("X-MS-Host-HttpClient", "DiagnosticsHandlerClient");
            var statuses = new HttpStatusCode[3];
            var transaction = Traced.InTransaction(() =>
            {
                statuses[0] = Send(new AnswerHandler(), new HttpRequestMessage(HttpMethod.Get, url)).StatusCode;
                statuses[1] = Send(new HttpClientHandler(), diagnostics).StatusCode;
                statuses[2] = Send(new ChainedHandler(), new HttpRequestMessage(HttpMethod.Get, url)).StatusCode;
            });

            // All three calls still answer normally even though only one is recorded.
            Assert.Equal(new[] { HttpStatusCode.Accepted, HttpStatusCode.OK, HttpStatusCode.OK }, statuses);
            // Only the chained handler's outer call is recorded; its base call, the AnswerHandler
            // call and the diagnostics request add no step.
            Assert.Equal(url, transaction.Steps.Skip(1).Single().HttpUrl);
        }

        [Theory]
        [InlineData("", 399, "http://a/x", false)]
        [InlineData("", 500, "http://a/x", true)]
        [InlineData("500", 500, "http://a/x", false)]
        [InlineData("404:/health", 404, "http://a/health", false)]
        [InlineData("404:/health", 404, "http://a/orders", true)]
        public void StatusIsAnErrorFromFourHundredUnlessTheIgnoreListHoldsIt(string ignore, int status, string url, bool error)
        {
            using (new SettingsScope())
            {
                Settings.Instance.TransactionStatusIgnore = new[] { ignore };
                Assert.Equal(error, HttpUtils.CheckStatusIgnore(status, url));
            }
        }
    }
}
