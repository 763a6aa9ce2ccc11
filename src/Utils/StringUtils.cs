using System;
using System.Linq;

namespace CaldeDor.Trace.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// Takes request headers one a line, each "Name=value", and gives "Name=value" per header,
        /// trimmed and percent-decoded, joined by ", ".
        /// </summary>
        public static string DecodeAndFormatHeaders(string headers)
        {
            var lines = headers.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(line => line.Trim().Length > 0)
                .Select(line =>
                {
                    var equals = line.IndexOf('=');
                    return equals < 0
                        ? Uri.UnescapeDataString(line.Trim())
                        : Uri.UnescapeDataString(line.Substring(0, equals).Trim()) + "=" +
                          Uri.UnescapeDataString(line.Substring(equals + 1).Trim());
                });
            return string.Join(", ", lines);
        }
    }
}
