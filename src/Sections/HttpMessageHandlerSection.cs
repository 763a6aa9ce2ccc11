/*
 * Intercepts SendAsync calls on HttpMessageHandler and HttpClientHandler and routes both through
 * one shared async method. Each entry point turns the call site's module pointer, metadata token
 * and opcode into a delegate to the original SendAsync, then hands that delegate, a handler type
 * and the cast arguments to the private overload. The overload records an outbound HTTP step only
 * for HttpClientHandler instances whose request is not marked as coming from the diagnostics
 * client; otherwise it just awaits the original call. The recorded step gets the remote IP from
 * request properties and a status step from the response, and is always ended in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Trace.Emit;

namespace CaldeDor.Trace.Sections
{
    public static class HttpMessageHandlerSection
    {
        #region System.Net.Http.HttpMessageHandler
        /// <summary>
        /// The first signature entry is the return type and the rest are the parameters; both
        /// version bounds are "4", so only that assembly version matches.
        /// </summary>
        [InterceptMethod(
            TargetAssembly = "System.Net.Http",
            TargetType = "System.Net.Http.HttpMessageHandler",
            TargetMethod = "SendAsync",
            TargetSignatureTypes = new []
            {
                "System.Threading.Tasks.Task`1<System.Net.Http.HttpResponseMessage>",
                "System.Net.Http.HttpRequestMessage", "System.Threading.CancellationToken"
            },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object HttpMessageHandler_SendAsync(object handler, object request, object cancellationTokenSource,
            int opCode,
            int mdToken, long moduleVersionPtr)
        {
            // The handler is checked first because handler.GetType() is used both in the failure
            // log and to pick the step type for non-Call opcodes.
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            // The token arrives as an object and is recovered by getCancellationToken, so anything
            // that is not a CancellationTokenSource becomes CancellationToken.None.
            var cancellationToken = getCancellationToken(cancellationTokenSource);

            var code = (OpCodeValue) opCode;
            var handlerTypeCall = typeof(System.Net.Http.HttpMessageHandler);
            Func<System.Net.Http.HttpMessageHandler, HttpRequestMessage, CancellationToken, Task<object>>
                sendAsyncMethodInvoker = null;
            // The delegate is built from the intercepted call site's module, token and opcode,
            // bound to HttpMessageHandler as its first argument and given the actual request and
            // token.
            try
            {
                // The invoker returns Task<object>, not Task<HttpResponseMessage>. The inner
                // method awaits the invoker and hands the result back as the
                // Task<HttpResponseMessage> that the call site expects.
                sendAsyncMethodInvoker = MethodBuilder<
                        Func<System.Net.Http.HttpMessageHandler, HttpRequestMessage, CancellationToken, Task<object>>>
                    .Start(moduleVersionPtr, mdToken, opCode, "SendAsync")
                    .WithConcreteType(handlerTypeCall)
                    .WithParameters(request, cancellationToken)
                    .WithNamespaceAndNameFilters("HttpMessageHandler", "System.Net.Http.HttpMessageHandler",
                        "System.Net.Http.HttpMessageHandler+DiagnosticsHandler").Build();
            }
            catch (Exception e)
            {
                // Logs the call site details and the handler's assembly-qualified type before
                // rethrowing, so the caller sees the failure and the original SendAsync is not
                // invoked.
                CaldeDorLogs.Debug(
                    $"CallSite fail.ModuleVersionPtr:[{moduleVersionPtr}] mdToken: [{mdToken}] OpCode: [{opCode}] TargetClass [{"HttpMessageHandler"}] TargetMethod [{"SendAsync"}] handler[{handler.GetType().AssemblyQualifiedName}]",
                    e);
                throw;
            }

            // For a Call opcode the declared HttpMessageHandler type names the step; for any other
            // opcode the runtime type is used, so a subclass reports its own full name. The
            // returned task is not awaited here and goes back as object.
            return HttpMessageHandler_SendAsync(sendAsyncMethodInvoker,
                code == OpCodeValue.Call ? handlerTypeCall : handler.GetType(),
                (System.Net.Http.HttpMessageHandler) handler, (HttpRequestMessage) request, cancellationToken);
        }
        #endregion
        #region System.Net.Http.HttpClientHandler

        /// <summary>
        /// Same interception for the HttpClientHandler override, with the same signature and
        /// version bounds.
        /// </summary>
        [InterceptMethod(
            TargetAssembly = "System.Net.Http",
            TargetType = "System.Net.Http.HttpClientHandler",
            TargetMethod = "SendAsync",
            TargetSignatureTypes = new[]
                {
                    "System.Threading.Tasks.Task`1<System.Net.Http.HttpResponseMessage>", "System.Net.Http.HttpRequestMessage",
                    "System.Threading.CancellationToken"
                },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object HttpClientHandler_SendAsync(object handler, object request, object cancellationTokenSource,
            int opCode, int mdToken, long moduleVersionPtr)
        {
            if (handler == null)
            {
                throw new ArgumentNullException("handler");
            }

            var cancellationToken = getCancellationToken(cancellationTokenSource);

            var code = (OpCodeValue) opCode;
            // With a Call opcode the step is named after HttpClientHandler rather than the
            // handler's runtime type.
            var handlerTypeCall = typeof(System.Net.Http.HttpClientHandler);
            Func<System.Net.Http.HttpMessageHandler, HttpRequestMessage, CancellationToken, Task<object>>
                sendAsyncMethodInvoker = null;
            try
            {
                // Built with the same filters as the HttpMessageHandler entry, so both paths
                // resolve the same kind of delegate.
                sendAsyncMethodInvoker = MethodBuilder<
                        Func<System.Net.Http.HttpMessageHandler, HttpRequestMessage, CancellationToken, Task<object>>>
                    .Start(moduleVersionPtr, mdToken, opCode, "SendAsync")
                    .WithConcreteType(handlerTypeCall)
                    .WithParameters(request, cancellationToken)
                    .WithNamespaceAndNameFilters("HttpMessageHandler", "System.Net.Http.HttpMessageHandler",
                        "System.Net.Http.HttpMessageHandler+DiagnosticsHandler").Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(
                    $"CallSite fail.ModuleVersionPtr:[{moduleVersionPtr}] mdToken: [{mdToken}] OpCode: [{opCode}] TargetClass [{"HttpMessageHandler"}] TargetMethod [{"SendAsync"}] handler[{handler.GetType().AssemblyQualifiedName}]",
                    e);
                throw;
            }

            return HttpMessageHandler_SendAsync(sendAsyncMethodInvoker,
                code == OpCodeValue.Call ? handlerTypeCall : handler.GetType(),
                (System.Net.Http.HttpMessageHandler) handler, (HttpRequestMessage) request, cancellationToken);
        }
        #endregion
        /// <summary>
        /// Uses an as-cast, so a null argument or an object of another type yields
        /// CancellationToken.None instead of throwing.
        /// </summary>
        static CancellationToken getCancellationToken(object cancellationTokenSource)
        {
            var cts = cancellationTokenSource as CancellationTokenSource;
            return (cts?.Token ?? CancellationToken.None);
        }
        private static async Task<HttpResponseMessage> HttpMessageHandler_SendAsync(
            Func<System.Net.Http.HttpMessageHandler, HttpRequestMessage, CancellationToken, Task<object>>
                sendAsyncMethodInvoker, Type handlerType, System.Net.Http.HttpMessageHandler handler,
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Non-HttpClientHandler handlers, and requests flagged by the diagnostics header, go
            // straight to the original call with no step, so only one step is recorded for an
            // HttpClientHandler send.
            if (!(handler is HttpClientHandler) || !enableHttpClientForAzureTarget(request))
            {
                return (HttpResponseMessage) await sendAsyncMethodInvoker(handler, request, cancellationToken).ConfigureAwait(false);
            }

            // The step is opened before the awaited call so its timing covers the whole send;
            // handlerType.FullName comes from the entry point's opcode choice.
            var step = Tracer.Instance.StartSection(
                StepFactory.CreateStepHttpOutboundFromHttpRequestMessage(handlerType.FullName, request));
            try
            {
                var result = await sendAsyncMethodInvoker(handler, request, cancellationToken).ConfigureAwait(false);
                // StartSection can yield null, so the IP is only written when a step exists.
                if (step != null)
                {
                    // Read after the response arrives; getHttpRequestIpAddress returns null when
                    // the request carries neither known property.
                    step.HttpRequestIpAddr = getHttpRequestIpAddress(request);
                }
                // The status step is built from the open step and the untyped result before the
                // result is cast back to HttpResponseMessage.
                Tracer.Instance.AddSection(StepFactory.CreateStepStatusErrorFromHttpWebResponseForHttpc(step, result));
                return (HttpResponseMessage) result;
            }
            catch (Exception ex)
            {
                // The exception is attached to the step and rethrown unchanged, so tracing does
                // not alter what the caller sees.
                Tracer.Instance.SetException(step, ex);
                throw;
            }
            finally
            {
                // Runs on success and failure alike, so every step opened above is closed exactly
                // once.
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Returns false only when the X-MS-Host-HttpClient header holds a value exactly equal to
        /// "DiagnosticsHandlerClient" (case-sensitive); a missing header or any other value gives
        /// true.
        /// </summary>
        static bool enableHttpClientForAzureTarget(HttpRequestMessage request)
        {
            IEnumerable<string> values;
            if (request.Headers.TryGetValues("X-MS-Host-HttpClient", out values))
            {
                if (values.Any(s => s == "DiagnosticsHandlerClient"))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// The ASP.NET MS_HttpContext property wins over the WCF remote endpoint property when both
        /// are present; the WCF value is read through dynamic.
        /// </summary>
        internal static String getHttpRequestIpAddress(HttpRequestMessage request)
        {
            // An invalid cast or a failed dynamic lookup is logged at debug level and falls
            // through to null rather than escaping to the HTTP call.
            try
            {
                if (request.Properties.ContainsKey("MS_HttpContext"))
                {
                    return ((System.Web.HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserHostAddress;
                }
                else if (request.Properties.ContainsKey("System.ServiceModel.Channels.RemoteEndpointMessageProperty"))
                {
                    dynamic rep = request.Properties["System.ServiceModel.Channels.RemoteEndpointMessageProperty"];
                    return rep.Address;
                }
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Fail to getHttpRequestIpAddress", e);
            }
            return null;
        }
    }
}
