using System;
using System.Linq;
using System.Net.Http;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Sections;

namespace CaldeDor.Trace.Utils
{
    public static class HttpUtils
    {
        /// <summary>
        /// The query parameters of the URL whose names are among the keys, as "k=v" joined by "&amp;"
        /// in URL order; null when none is.
        /// </summary>
        public static string GetParameterString(string url, string[] keys)
        {
            var query = url.IndexOf('?');
            if (query < 0)
            {
                return null;
            }

            var pairs = url.Substring(query + 1).Split('#')[0]
                .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(pair => keys.Contains(pair.Split('=')[0], StringComparer.OrdinalIgnoreCase))
                .ToList();
            return pairs.Count == 0 ? null : string.Join("&", pairs);
        }

        /// <summary>
        /// True when the status of a traced request is an error that the transaction ignore list
        /// does not hold.
        /// </summary>
        public static bool CheckStatusIgnore(int status, string url)
        {
            return status >= 400 && !IsIgnored(Settings.Instance.TransactionStatusIgnore, status, url);
        }

        /// <summary>
        /// True when the status of an outbound call is an error that the outbound ignore list does
        /// not hold.
        /// </summary>
        public static bool CheckHttpcStatusIgnore(int status, string url)
        {
            return status >= 400 && !IsIgnored(Settings.Instance.HttpcStatusIgnore, status, url);
        }

        public static bool CheckSqlFetchTime(long elapsed)
        {
            return elapsed >= Settings.Instance.DbSqlFetchPlanTime;
        }

        /// <summary>
        /// The client address of the controller context's request; null when none.
        /// </summary>
        public static string GetClientIpAddress(object controllerContext)
        {
            var request = controllerContext?.GetType().GetProperty("Request")?.GetValue(controllerContext) as HttpRequestMessage;
            return request == null ? null : HttpMessageHandlerSection.getHttpRequestIpAddress(request);
        }

        /// <summary>
        /// An entry "404" ignores the status on every URL, "404:/text" on URLs containing "/text".
        /// </summary>
        private static bool IsIgnored(string[] ignoreList, int status, string url)
        {
            return ignoreList.Any(entry =>
            {
                var colon = entry.IndexOf(':');
                var code = colon < 0 ? entry : entry.Substring(0, colon);
                return code.Trim() == status.ToString() &&
                       (colon < 0 || (url ?? string.Empty).Contains(entry.Substring(colon + 1).Trim()));
            });
        }
    }
}
