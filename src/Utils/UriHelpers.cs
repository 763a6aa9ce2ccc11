using System;
using System.Linq;

namespace CaldeDor.Trace.Utils
{
    public static class UriHelpers
    {
        /// <summary>
        /// The URI without its query and fragment; without "scheme://" when removeScheme is set,
        /// and with path segments that are numbers or GUIDs shown as "?" when tryRemoveIds is set.
        /// </summary>
        public static string CleanUri(Uri uri, bool removeScheme, bool tryRemoveIds)
        {
            var path = uri.AbsolutePath;
            if (tryRemoveIds)
            {
                Guid guid;
                path = string.Join("/", path.Split('/').Select(segment =>
                    segment.Length > 0 && (segment.All(char.IsDigit) || Guid.TryParse(segment, out guid)) ? "?" : segment));
            }

            return (removeScheme ? string.Empty : uri.Scheme + "://") + uri.Authority + path;
        }
    }
}
