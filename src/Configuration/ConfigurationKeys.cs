/*
 * Holds the environment-variable names that Settings reads, each with the CALDEDOR_ prefix, and in
 * Trace.Section the names that may appear in the disabled-sections list. Renaming a constant
 * changes the variable that has to be set.
 */
namespace CaldeDor.Trace.Configuration
{
    /// <summary>
    /// The names of the environment variables that Settings reads, and the section names.
    /// </summary>
    public static class ConfigurationKeys
    {
        public const string ExpandTransactionLevel = "CALDEDOR_EXPAND_TRANSACTION_LEVEL";
        public const string ProfileHttpParameterEnabled = "CALDEDOR_PROFILE_HTTP_PARAMETER_ENABLED";
        public const string ProfileHttpParameterUrlPrefix = "CALDEDOR_PROFILE_HTTP_PARAMETER_URL_PREFIX";
        public const string ProfileHttpParameterKeys = "CALDEDOR_PROFILE_HTTP_PARAMETER_KEYS";
        public const string TransactionStatusErrorEnable = "CALDEDOR_TRANSACTION_STATUS_ERROR_ENABLE";
        /// <summary>
        /// Names a comma-separated list of status entries; HttpcStatusIgnore below is read the same
        /// way.
        /// </summary>
        public const string TransactionStatusIgnore = "CALDEDOR_TRANSACTION_STATUS_IGNORE";
        public const string HttpcStatusErrorEnable = "CALDEDOR_HTTPC_STATUS_ERROR_ENABLE";
        public const string HttpcStatusIgnore = "CALDEDOR_HTTPC_STATUS_IGNORE";
        /// <summary>
        /// Switches plan fetching on; the threshold in milliseconds comes from DbSqlFetchPlanTime
        /// below.
        /// </summary>
        public const string DbSqlFetchPlanEnabled = "CALDEDOR_DB_SQL_FETCH_PLAN_ENABLED";
        public const string DbSqlFetchPlanTime = "CALDEDOR_DB_SQL_FETCH_PLAN_TIME";
        public const string TraceHttpClientIpHeaderKey = "CALDEDOR_TRACE_HTTP_CLIENT_IP_HEADER_KEY";
        public const string ProfileHttpHeaderEnabled = "CALDEDOR_PROFILE_HTTP_HEADER_ENABLED";
        public const string TraceUserEnabled = "CALDEDOR_TRACE_USER_ENABLED";
        public const string TraceUserUsingIP = "CALDEDOR_TRACE_USER_USING_IP";
        public const string TraceUserHeaderTicket = "CALDEDOR_TRACE_USER_HEADER_TICKET";
        /// <summary>
        /// Holds comma-separated section names such as DATA_ADAPTER below, each compared exactly
        /// and case-sensitively by Settings.IsSectionEnabled.
        /// </summary>
        public const string DisabledSections = "CALDEDOR_DISABLED_SECTIONS";
        public const string Debug = "CALDEDOR_DEBUG";

        public static class Trace
        {
            public static class Section
            {
                /// <summary>
                /// To disable this section it must be listed in CALDEDOR_DISABLED_SECTIONS exactly
                /// as written here, in capitals.
                /// </summary>
                public const string DATA_ADAPTER = "DATA_ADAPTER";
            }
        }
    }
}
