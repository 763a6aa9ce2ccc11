/*
 * Builds the one shared Settings object on first use. The private constructor reads each variable
 * through Read, which trims the value and treats blank as unset, and ReadBool and ReadList turn
 * the text into flags and lists. Later changes to the environment are not seen, though the public
 * setters let code change values directly. IsSectionEnabled checks a name against the parsed
 * disabled list.
 */
using System;
using System.Linq;

namespace CaldeDor.Trace.Configuration
{
    /// <summary>
    /// The tracer's settings, read once from the CALDEDOR_* environment variables named in
    /// ConfigurationKeys; a variable that is not set leaves the default.
    /// </summary>
    public class Settings
    {
        public static Settings Instance { get; } = new Settings();

        private Settings()
        {
            ExpandTransactionLevel = ReadBool(ConfigurationKeys.ExpandTransactionLevel, false);
            ProfileHttpParameterEnabled = ReadBool(ConfigurationKeys.ProfileHttpParameterEnabled, false);
            // A blank or unset prefix becomes the empty string, never null.
            ProfileHttpParameterUrlPrefix = Read(ConfigurationKeys.ProfileHttpParameterUrlPrefix) ?? string.Empty;
            ProfileHttpParameterKeys = ReadList(ConfigurationKeys.ProfileHttpParameterKeys);
            // This flag defaults to true, so "yes" or "0" turns it off while leaving the variable
            // unset keeps it on; the same holds for HttpcStatusErrorEnable and TraceUserUsingIP.
            TransactionStatusErrorEnable = ReadBool(ConfigurationKeys.TransactionStatusErrorEnable, true);
            TransactionStatusIgnore = ReadList(ConfigurationKeys.TransactionStatusIgnore);
            HttpcStatusErrorEnable = ReadBool(ConfigurationKeys.HttpcStatusErrorEnable, true);
            HttpcStatusIgnore = ReadList(ConfigurationKeys.HttpcStatusIgnore);
            DbSqlFetchPlanEnabled = ReadBool(ConfigurationKeys.DbSqlFetchPlanEnabled, false);
            long fetchPlanTime;
            // TryParse fails on null, so an unset or non-numeric value such as "5s" gives 0.
            DbSqlFetchPlanTime = long.TryParse(Read(ConfigurationKeys.DbSqlFetchPlanTime), out fetchPlanTime) ? fetchPlanTime : 0;
            TraceHttpClientIpHeaderKey = Read(ConfigurationKeys.TraceHttpClientIpHeaderKey) ?? string.Empty;
            ProfileHttpHeaderEnabled = ReadBool(ConfigurationKeys.ProfileHttpHeaderEnabled, false);
            TraceUserEnabled = ReadBool(ConfigurationKeys.TraceUserEnabled, false);
            TraceUserUsingIP = ReadBool(ConfigurationKeys.TraceUserUsingIP, true);
            TraceUserHeaderTicket = Read(ConfigurationKeys.TraceUserHeaderTicket) ?? string.Empty;
            DisabledSections = ReadList(ConfigurationKeys.DisabledSections);
            Debug = ReadBool(ConfigurationKeys.Debug, false);
        }

        public bool ExpandTransactionLevel { get; set; }
        public bool ProfileHttpParameterEnabled { get; set; }
        public string ProfileHttpParameterUrlPrefix { get; set; }
        public string[] ProfileHttpParameterKeys { get; set; }
        public bool TransactionStatusErrorEnable { get; set; }

        /// <summary>
        /// Entries such as "404" (every URL) or "404:/health" (URLs containing "/health").
        /// </summary>
        public string[] TransactionStatusIgnore { get; set; }

        public bool HttpcStatusErrorEnable { get; set; }
        public string[] HttpcStatusIgnore { get; set; }
        public bool DbSqlFetchPlanEnabled { get; set; }

        /// <summary>
        /// The plan of a SQL step is fetched once its Elapsed reaches this many milliseconds.
        /// </summary>
        public long DbSqlFetchPlanTime { get; set; }

        public string TraceHttpClientIpHeaderKey { get; set; }
        public bool ProfileHttpHeaderEnabled { get; set; }
        public bool TraceUserEnabled { get; set; }
        public bool TraceUserUsingIP { get; set; }
        public string TraceUserHeaderTicket { get; set; }
        public string[] DisabledSections { get; set; }
        public bool Debug { get; set; }

        public bool IsSectionEnabled(string name)
        {
            // With the variable unset the list is empty and every section counts as enabled.
            return !DisabledSections.Contains(name);
        }

        private static string Read(string key)
        {
            var value = Environment.GetEnvironmentVariable(key);
            // A value of only spaces counts as unset; "  true " comes back as "true".
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        private static bool ReadBool(string key, bool defaultValue)
        {
            var value = Read(key);
            // Only "1" and "true", in any case, give true. Any other set value, such as "yes",
            // gives false rather than the default.
            return value == null ? defaultValue : value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static string[] ReadList(string key)
        {
            // " a, ,b ," splits into "a", " ", "b ", "" and after trimming and dropping empties
            // gives ["a", "b"]; an unset variable gives an empty array.
            return (Read(key) ?? string.Empty)
                .Split(',')
                .Select(item => item.Trim())
                .Where(item => item.Length > 0)
                .ToArray();
        }
    }
}
