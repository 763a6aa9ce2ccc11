/*
 * Wraps Web API 2 controller ExecuteAsync calls so each request runs inside a tracing transaction.
 * The public entry point turns the cancellation argument into a token and hands off to an async
 * wrapper. The wrapper first resolves a delegate to the original method. If the AspNetWebApi2
 * section is enabled, it then starts a transaction from a step built from the request, records
 * HTTP parameters, awaits the original call, records status from the response, and ends the
 * transaction in a finally block. The step builder reads the request either from an
 * HttpRequestMessage or by parsing the request's text form, and picks the client IP and user id
 * through fallbacks driven by Settings.Instance.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Emit;
using CaldeDor.Trace.Utils;

namespace CaldeDor.Trace.Sections
{
    /// <summary>
    /// CaldeDor.Trace.Sections.AspNetWebApi2Section
    /// </summary>
    public static class AspNetWebApi2Section
    {
        /// <summary>
        /// Replacement entry point; opCode, mdToken and moduleVersionPtr are not used here but are
        /// passed through to MethodBuilder so it can locate the original method.
        /// </summary>
        [InterceptMethod(TargetAssembly = "System.Web.Http", TargetType = "System.Web.Http.Controllers.IHttpController", TargetSignatureTypes = new[] { "System.Threading.Tasks.Task", "System.Web.Http.Controllers.HttpControllerContext", "System.Threading.CancellationToken" }, TargetMinimumVersion = "5.1", TargetMaximumVersion = "5")]
        public static object ExecuteAsync(object apiController, object controllerContext, object cancellationTokenSource, int opCode, int mdToken, long moduleVersionPtr)
        {
            // A null controller throws at once, before any delegate is built.
            var httpControllerInstance = apiController ?? throw new ArgumentNullException(nameof(apiController)); 
            // The argument is typed object, so anything other than a CancellationTokenSource,
            // including null, falls back to CancellationToken.None instead of failing.
            var cancellationToken = (cancellationTokenSource as CancellationTokenSource)?.Token ?? CancellationToken.None;

            // The Task is returned as object; all tracing happens when the async wrapper runs.
            return ExecuteAsyncInternal(httpControllerInstance, controllerContext, cancellationToken, opCode, mdToken, moduleVersionPtr);
        }

        /// <summary>
        /// The result of the original call is awaited as Task&lt;object&gt; and cast back, so the
        /// caller still sees a Task&lt;HttpResponseMessage&gt;.
        /// </summary>
        private static async Task<HttpResponseMessage> ExecuteAsyncInternal(object controllerInstance, object controllerContext, CancellationToken cancellationToken, int opCode, int mdToken, long moduleVersionPtr)
        {
            Step step = null;
            Func<object, object, CancellationToken, Task<object>> methodBuilder;

            try
            {
                // The delegate is the only route to the original ExecuteAsync. If building it
                // fails, the failure is logged and rethrown, so the request fails rather than
                // running untraced.
                var instrumentedInterface = controllerInstance.GetInstrumentedInterface("System.Web.Http.Controllers.IHttpController");
                methodBuilder = MethodBuilder<Func<object, object, CancellationToken, Task<object>>>
                                                .Start(moduleVersionPtr, mdToken, opCode, "System.Threading.Tasks.Task ExecuteAsync(System.Web.Http.Controllers.HttpControllerContext, System.Threading.CancellationToken)")
                                                .WithConcreteType(instrumentedInterface)
                                                .WithParameters(controllerContext, cancellationToken)
                                                .WithNamespaceAndNameFilters("ExecuteAsync", "IHttpActionInvoker", "<ReplaceCancellationToken>b__*_0")
                                                .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("[ExecuteAsyncInternal][INSTRUMENT_EXCEPTION] moduleVersionPtr = {0:n0}, mdToken = {1:n0}, opCode = {2:n0}, instanceTypeName={3}, signatureTypes={4}, controllerInstanceTypeName={5}", moduleVersionPtr, mdToken, opCode, "System.Web.Http.Controllers.IHttpController", "System.Threading.Tasks.Task ExecuteAsync(System.Web.Http.Controllers.HttpControllerContext, System.Threading.CancellationToken)", controllerInstance.GetType().AssemblyQualifiedName), e);
                throw;
            }

            // When the section is disabled, the original method runs directly and no step or
            // transaction is created.
            if (!Settings.Instance.IsSectionEnabled("AspNetWebApi2"))
            {
                return (HttpResponseMessage)await methodBuilder(controllerInstance, controllerContext, cancellationToken).ConfigureAwait(false);
            }

            // CreateAspNetWebApi2Step returns null if building the step throws, and that null is
            // passed on as is.
            step = Tracer.Instance.StartTransaction(CreateAspNetWebApi2Step("AspNetWebApi2", "ExecuteAsync", controllerContext));

            try
            {
                Tracer.Instance.AddSection(StepFactory.CreateStepHttpParamFromAspNetWebApi2(step, "ExecuteAsync"));

                var response = await methodBuilder(controllerInstance, controllerContext, cancellationToken).ConfigureAwait(false);

                // The status section is built only after the original call has completed
                // successfully, since it needs the response.
                Tracer.Instance.AddSection(await StepFactory.CreateStepStatusErrorFromHttpResponseMessageAsync(step, response));

                // If the result is not an HttpResponseMessage, this cast throws inside the try, so
                // the error is recorded on the step.
                return (HttpResponseMessage)response;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("[ExecuteAsyncInternal][STEP_EXCEPTION] Exception = {0:n0}", e));
                // Exceptions from the original call or from tracing are attached to the step and
                // then rethrown unchanged to the caller.
                Tracer.Instance.SetException(step, e);

                throw;
            }
            finally
            {
                // Runs on both success and failure paths, so every started transaction is ended.
                Tracer.Instance.EndTransaction(step);
            }
        }

        /// <summary>
        /// Builds the step that starts the transaction. Any failure while reading the request only
        /// logs and keeps the defaults, so only a failure while building the step itself yields
        /// null.
        /// </summary>
        private static Step CreateAspNetWebApi2Step(string sectionName, string methodName, object controllerContext)
        {
            HttpRequestMessage httpRequestMessage = null;

            string requestHeadersHost = string.Empty;
            string requestUrl = string.Empty;
            // These defaults remain if the request cannot be read: an empty URL and host, and
            // method GET.
            string requestMethod = "GET";

            dynamic httpControllerContext = controllerContext;

            try
            {
                // The Request property is looked up by reflection, so a context type without it
                // leaves the defaults unchanged.
                dynamic requestProperty = httpControllerContext.GetType().GetProperty("Request");

                if (requestProperty != null)
                {
                    dynamic request = requestProperty.GetValue(httpControllerContext);

                    if (request is HttpRequestMessage requestMessage)
                    {
                        httpRequestMessage = requestMessage;
                        requestHeadersHost = httpRequestMessage.Headers.Host;
                        // The URL is lowercased and the method uppercased in both branches, so
                        // recorded values are normalized the same way.
                        requestUrl = httpRequestMessage.RequestUri.ToString().ToLowerInvariant();
                        requestMethod = httpRequestMessage.Method.Method.ToUpperInvariant();
                    }
                    else
                    {
                        dynamic requestString = request?.ToString();

                        if (!string.IsNullOrEmpty(requestString))
                        {
                            dynamic requestLines = requestString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (dynamic requestLine in requestLines)
                            {
                                dynamic line = requestLine.Trim();

                                if (line.StartsWith("Method:"))
                                {
                                    requestMethod = line.Substring(7).Trim().ToUpperInvariant();
                                }
                                else if (line.StartsWith("RequestUri:"))
                                {
                                    requestUrl = line.Substring(11).Trim().Trim('\'').ToLowerInvariant();
                                    // new Uri throws on a relative URL; the catch below then keeps
                                    // whatever values were parsed before it.
                                    requestHeadersHost = new Uri(requestUrl).Host;
                                }
                            }
                        }
                        else
                        {
                            // An empty text form only logs, leaving the defaults in place.
                            CaldeDorLogs.Debug(string.Format("[ExecuteAsyncInternal][STEP_NULL] controllerContext = {0:n0} ", controllerContext));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("[ExecuteAsyncInternal][STEP_NULL] controllerContext = {0:n0} , Exception:{1}", controllerContext, e));
            }

            string headerValue = string.Empty;
            try
            {
                // Header text is available only when an HttpRequestMessage was found; on the
                // text-parsing path it stays empty.
                headerValue = httpRequestMessage?.Headers?.ToString() ?? string.Empty;
            }
            catch
            {
            }

            // The client IP is resolved in order: the first value of the configured header, then
            // HttpUtils.GetClientIpAddress on the context, then the Host header. If all of these
            // fail, it stays empty.
            string clientIpAddressString = string.Empty;
            try
            {
                if (!string.IsNullOrEmpty(Settings.Instance.TraceHttpClientIpHeaderKey))
                {
                    try
                    {
                        if (httpRequestMessage != null && httpRequestMessage.Headers?.Contains(Settings.Instance.TraceHttpClientIpHeaderKey) == true)
                        {
                            clientIpAddressString = httpRequestMessage?.Headers?.GetValues(Settings.Instance.TraceHttpClientIpHeaderKey)?.FirstOrDefault() ?? string.Empty;
                        }
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrEmpty(clientIpAddressString))
                {
                    clientIpAddressString = HttpUtils.GetClientIpAddress(httpControllerContext);
                }

                if (string.IsNullOrEmpty(clientIpAddressString))
                {
                    clientIpAddressString = httpRequestMessage?.Headers?.Host ?? string.Empty;
                }
            }
            catch
            {
            }

            try
            {
                // The step carries the request data gathered above; building it and applying the
                // optional settings are guarded so that a failure returns null.
                var step = new Step(null, false)
                {
                    Type = PacketType.Httpc,

                    HttpUrl = requestUrl,
                    HttpMethod = requestMethod,
                    HttpRequestHeadersHost = requestHeadersHost,

                    HttpRequestIpAddr = clientIpAddressString,
                };

                if (Settings.Instance.ProfileHttpHeaderEnabled)
                {
                    step.MessageHash = "AspNetWebApi2Section";
                    // Colons become equals signs before formatting, including those inside values,
                    // so "Host: h:8080" becomes "Host= h=8080".
                    var headerValueReplaced = headerValue.Replace(':', '=');
                    step.MessageDesc = StringUtils.DecodeAndFormatHeaders(headerValueReplaced);
                }

                if (Settings.Instance.TraceUserEnabled)
                {
                    // The user id defaults to the client IP. The ticket header is used only when
                    // TraceUserUsingIP is off, its key is set and the header is present; a header
                    // with no value falls back to the IP.
                    var userId = clientIpAddressString;
                    if (!Settings.Instance.TraceUserUsingIP && !string.IsNullOrEmpty(Settings.Instance.TraceUserHeaderTicket) && httpRequestMessage?.Headers?.Contains(Settings.Instance.TraceUserHeaderTicket) == true)
                    {
                        userId = httpRequestMessage?.Headers?.GetValues(Settings.Instance.TraceUserHeaderTicket)?.FirstOrDefault() ?? clientIpAddressString;
                    }
                    step.UserId = userId;
                }

                return step;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("[ExecuteAsyncInternal][STEP_NULL] controllerContext = {0:n0} , Exception:{1}", controllerContext, e));
                // A null step is returned to ExecuteAsyncInternal, which passes it on without
                // checking.
                return null;
            }
        }
    }
}
