/*
 * Builds trace Step objects for messages, web requests, HTTP calls and status errors, SQL
 * commands, data adapters, MongoDB operations and Redis commands. Most factories make the new step
 * a child of the current step of the active transaction, and return null when there is none. Each
 * catches its own exceptions, logs them at debug level and returns null. When
 * ExpandTransactionLevel is set, several factories first start a transaction from a blank step
 * made by CreateStepBlankTransaction, and only then read the current step. Settings.Instance,
 * ActiveTransaction.Instance and Tracer.Instance are the shared state they all read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Data;
using System.Reflection;
using System.Data.Common;
using System.Net;
using System.Net.Http;
using System.Security.Policy;
using System.Runtime.CompilerServices;
using CaldeDor.Trace.Emit;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Utils;

namespace CaldeDor.Trace
{
    internal static class StepFactory
    {
        /// <summary>
        /// Makes a Msg child of the current step with the given hash and a description capped at
        /// 4096 characters. A null message throws at Length inside the try and yields null.
        /// </summary>
        public static Step CreateStepMessage(string messageHash, string message)
        {
            // The transaction is started outside the try, so an exception from StartTransaction
            // reaches the caller instead of being logged.
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("Message"));
            }

            try
            {
                // A missing transaction and a transaction without a current step both end in null.
                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                // A 5000-character message keeps its first 4096 characters; a 100-character
                // message is kept whole.
                var msg = message.Length > 4096 ? message.Substring(0, 4096) : message;

                var messageStep = new Step(parentStep);
                messageStep.Type = PacketType.Msg;
                messageStep.MessageHash = messageHash;
                messageStep.MessageDesc = msg;
                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while create StepMessage:", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a parentless Msg step with the fixed hash "HookMethod" and the class name as its
        /// description.
        /// </summary>
        public static Step CreateStepHookMethod(string className, int state)
        {
            try
            {
                var hookMethodMsg = new Step();
                hookMethodMsg.Type = PacketType.Msg;
                hookMethodMsg.MessageHash = "HookMethod";
                hookMethodMsg.MessageDesc = className;

                return hookMethodMsg;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while Create Step HttpHandlerMethod: ", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a parentless Method step and stores the class name in HttpUrl, not in a message
        /// field.
        /// </summary>
        public static Step CreateStepWebService(string className)
        {
            try
            {
                var step = new Step();
                step.Type = PacketType.Method;
                step.HttpUrl = className;

                return step;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while Create Step WebService: ", e);
                return null;
            }
        }

        /// <summary>
        /// Adds a "Parameter" Msg child under the given step, but only when parameter profiling is
        /// on, the URL passes the prefix filter and at least one configured parameter has a value.
        /// </summary>
        public static Step CreateStepHttpParamFromAspNetWebApi2(Step step, string invokeValue)
        {
            try
            {
                if (step == null)
                {
                    return null;
                }

                if (!Settings.Instance.ProfileHttpParameterEnabled)
                {
                    return null;
                }

                var url = step.HttpUrl;
                var work = string.IsNullOrEmpty(Settings.Instance.ProfileHttpParameterUrlPrefix) ||
                           url.Contains(Settings.Instance.ProfileHttpParameterUrlPrefix);
                if (!work)
                {
                    return null;
                }

                // Settings.Instance.ProfileHttpParameterKeys names which parameters
                // HttpUtils.GetParameterString reads from the URL; an empty or null result means
                // no step.
                var paramValue = HttpUtils.GetParameterString(url, Settings.Instance.ProfileHttpParameterKeys);

                if (string.IsNullOrEmpty(paramValue))
                {
                    return null;
                }

                var p = new Step(step);
                p.Type = PacketType.Msg;
                p.MessageHash = "Parameter";
                p.MessageDesc = paramValue;

                return p;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while Create Step Parameter Msg for AspNetWebApi2: ", e);
                return null;
            }
        }

        /// <summary>
        /// Builds a root Httpc step from the incoming request, without a parent. A context that is
        /// not an HttpContext becomes null through the cast, so the first Request access throws and
        /// the method returns null.
        /// </summary>
        public static Step CreateWebFormStep(object context)
        {
            try
            {
                HttpContext httpContext = context as HttpContext;
                Step webFormStep = new Step();

                webFormStep.Type = PacketType.Httpc;
                webFormStep.HttpUrl = httpContext.Request.Url.AbsoluteUri;
                webFormStep.HttpMethod = httpContext.Request.HttpMethod;
                webFormStep.HttpRequestHeadersHost = httpContext.Request.Url.Host;
                webFormStep.HttpRequestIpAddr = httpContext.Request.UserHostAddress;
                // The client address doubles as the user id.
                webFormStep.UserId = webFormStep.HttpRequestIpAddr;

                DebugLogs.Instance.Log("webformstep: " + webFormStep.HttpUrl + ", " + webFormStep.HttpMethod + ", " +
                                       webFormStep.HttpRequestHeadersHost + ", " + webFormStep.HttpRequestIpAddr);

                return webFormStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("Error while Create Step WebForm step: {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Makes a "RedisCommand" Msg child that carries the server host and port and the command
        /// text. The endpoint and the command properties are read before the parent check, so a
        /// failure in GetEndPoint returns null even when a parent exists.
        /// </summary>
        public static Step CreateStepStackExchangeRedis(object redis, object message)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("db-redis"));
            }

            try
            {
                var endPoint = GetEndPoint(redis);
                // A missing Command or CommandKey becomes "UNKNOWN". Command "GET" with key
                // "user:1" gives the description "GET user:1".
                var command = message.GetProperty<string>("Command").GetValueOrDefault() ?? "UNKNOWN";
                var commandKey = message.GetProperty<string>("CommandKey").GetValueOrDefault() ?? "UNKNOWN";

                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var messageStep = new Step(parentStep)
                {
                    Type = PacketType.Msg,
                    OutHost = endPoint.Item1,
                    OutPort = endPoint.Item2,
                    MessageHash = "RedisCommand",
                    MessageDesc = command + " " + commandKey
                };

                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("error while create InitMessageStepForRedis: ", e);
                return null;
            }
        }

        /// <summary>
        /// Same as CreateStepStackExchangeRedis, except the connection object that holds
        /// Configuration is first taken from the "outer" field of the multiplexer argument.
        /// </summary>
        public static Step CreateStepStackExchangeRedisBatch(object multiplexer, object message)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("db-redis"));
            }

            try
            {
                var redis = multiplexer.GetField<object>("outer").GetValueOrDefault();
                var endPoint = GetEndPoint(redis);

                var command = message.GetProperty<string>("Command").GetValueOrDefault() ?? "UNKNOWN";
                var commandKey = message.GetProperty<string>("CommandKey").GetValueOrDefault() ?? "UNKNOWN";

                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var messageStep = new Step(parentStep)
                {
                    Type = PacketType.Msg,
                    OutHost = endPoint.Item1,
                    OutPort = endPoint.Item2,
                    MessageHash = "RedisCommand",
                    MessageDesc = command + " " + commandKey
                };

                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("error while create InitMessageStepForRedis_1: ", e);
                return null;
            }
        }

        /// <summary>
        /// Turns an HTTP response into an error record. It marks the given step as failed, then
        /// returns a Msg child that holds the response body. It does nothing when the step is
        /// missing, already failed, or status-error tracking is off.
        /// </summary>
        public static async Task<Step> CreateStepStatusErrorFromHttpResponseMessageAsync(Step step, dynamic result)
        {
            try
            {
                if (step == null || step.Error || !Settings.Instance.TransactionStatusErrorEnable)
                    return null;

                var statusCode = (int)result.StatusCode;
                // The status is recorded only when HttpUtils.CheckStatusIgnore returns true; false
                // returns null and leaves the step untouched.
                if (!HttpUtils.CheckStatusIgnore(statusCode, step.HttpUrl))
                    return null;

                // The step is changed in place before the body is read. If ReadAsStringAsync
                // throws, the step stays marked with, for example, "HTTP Status Code 500", and the
                // method returns null.
                step.Error = true;
                step.ErrorMsg = $"HTTP Status Code {statusCode}";
                step.ErrorType = $"HTTP Status Code {statusCode}";

                // result is dynamic, so Content and ReadAsStringAsync are bound at run time and
                // the awaited value is cast to string.
                string content = await result.Content.ReadAsStringAsync();
                var messageStep = new Step(step)
                {
                    Type = PacketType.Msg,
                    MessageHash = "Content",
                    MessageDesc = content,
                    Error = true
                };

                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while CreateStepStatusErrorFromHttpResponseMessageAsync: ", e);
                return null;
            }
        }

        /// <summary>
        /// Outbound-call counterpart of the status check. It marks the given step as failed and
        /// returns an Error-type child that carries the same message. The step.Error guard means
        /// one step gets at most one such child.
        /// </summary>
        public static Step CreateStepStatusErrorFromHttpWebResponseForHttpc(Step step, dynamic result)
        {
            try
            {
                if (step == null) return null;
                if (step.Error) return null;
                if (!Settings.Instance.HttpcStatusErrorEnable) return null;

                var statusCode = (int)result.StatusCode;
                // Only a true result from HttpUtils.CheckHttpcStatusIgnore lets status 404 become
                // the error text "HTTP Status Code 404" on both the step and its child.
                if (!HttpUtils.CheckHttpcStatusIgnore(statusCode, step.HttpUrl)) return null;

                step.Error = true;
                step.ErrorMsg = $"HTTP Status Code {statusCode}";
                step.ErrorType = $"HTTP Status Code {statusCode}";

                var errorStep = new Step(step)
                {
                    Type = PacketType.Error,
                    ErrorMsg = $"HTTP Status Code {statusCode}",
                    ErrorType = $"HTTP Status Code {statusCode}"
                };
                return errorStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while CreateStepStatusErrorFromHttpWebResponseForHttpc: ", e);
                return null;
            }
        }

        /// <summary>
        /// Applies the same checks and produces the same Error child as
        /// CreateStepStatusErrorFromHttpWebResponseForHttpc; only the log text differs.
        /// </summary>
        public static Step CreateStepStatusErrorFromHttpResponseMessageForHttpc(Step step, dynamic result)
        {
            try
            {
                if (step == null) return null;
                if (step.Error) return null;
                if (!Settings.Instance.HttpcStatusErrorEnable) return null;

                var statusCode = (int)result.StatusCode;
                if (!HttpUtils.CheckHttpcStatusIgnore(statusCode, step.HttpUrl)) return null;

                step.Error = true;
                step.ErrorMsg = $"HTTP Status Code {statusCode}";
                step.ErrorType = $"HTTP Status Code {statusCode}";

                var errorStep = new Step(step)
                {
                    Type = PacketType.Error,
                    ErrorMsg = $"HTTP Status Code {statusCode}",
                    ErrorType = $"HTTP Status Code {statusCode}"
                };
                return errorStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while CreateStepStatusErrorFromHttpResponseMessageForHttpc: ", e);
                return null;
            }
        }

        public static Step CreateStepHttpOutboundFromWebRequest(string txId, WebRequest webRequest)
        {
            try
            {
                // A null webRequest passes a null method and a null URI on to
                // CreateStepHttpOutbound.
                return CreateStepHttpOutbound(txId, webRequest?.Method, webRequest?.RequestUri);
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while CreateStepHttpOutboundFromWebRequest: ", e);
                return null;
            }
        }

        public static Step CreateStepHttpOutboundFromHttpRequestMessage(string txId, HttpRequestMessage requestMessage)
        {
            try
            {
                // The HTTP method name string is taken from requestMessage.Method.Method before
                // both are handed to the shared outbound builder.
                return CreateStepHttpOutbound(txId, requestMessage.Method?.Method, requestMessage?.RequestUri);
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while CreateStepHttpOutbound: ", e);
                return null;
            }
        }

        /// <summary>
        /// Creates the parentless Httpc step that the ExpandTransactionLevel branches pass to
        /// StartTransaction. The name fills both HttpUrl and HttpMethod, for example "db-redis".
        /// </summary>
        public static Step CreateStepBlankTransaction(string transactionName)
        {
            try
            {
                var step = new Step();
                step.Type = PacketType.Httpc;
                step.HttpUrl = transactionName;
                step.HttpMethod = transactionName;

                return step;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("Error while Create Step Blank Transaction: {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Builds a DBSql child of the current step for a data adapter. The SQL text comes from
        /// SelectCommand when it is set; otherwise SqlQuery is left at its default.
        /// </summary>
        public static Step CreateDataAdapterStep(object dataAdapter)
        {
            try
            {
                // A non-DbDataAdapter argument becomes null here, so the GetType call below throws
                // and the method returns null.
                DbDataAdapter adapter = dataAdapter as DbDataAdapter;
                Type classType = adapter.GetType();
                PropertyInfo[] propertyInfos = classType.GetProperties();

                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var dataAdapterStep = new Step(parentStep);
                dataAdapterStep.Type = PacketType.DBSql;
                // Unlike CreateDbStep, the database type here comes from the adapter class through
                // DbUtils.GetDbType.
                dataAdapterStep.DbType = DbUtils.GetDbType(classType);

                var command = adapter.SelectCommand;
                // An adapter used only for updates or inserts has no SelectCommand and gets no
                // SqlQuery.
                if (command != null)
                    dataAdapterStep.SqlQuery = command.CommandText;

                return dataAdapterStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("Error while Create Step DataAdapter Step: {0}", e));
                return null;
            }
        }

        /// <summary>
        /// Builds a DBSql child of the current step for a database command. It sets the database
        /// type, the SQL text and connection details, plus a handler that may fetch the execution
        /// plan once the step finishes.
        /// </summary>
        public static Step CreateDbStep(object dbcommand)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("db"));
            }


            DbCommand command = null;
            try
            {
                // The as-cast does not throw. A non-DbCommand argument leaves command null, which
                // makes GetType throw in the next block, and that block's catch returns null.
                command = dbcommand as DbCommand;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("error when casting command into DbCommand", e);
                return null;
            }

            try
            {
                // Wrapper command types map to null, and no step is created for them.
                var dbType = GetDbType(command.GetType().Name);
                if (dbType == null)
                {
                    return null;
                }

                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var dbStep = new Step(parentStep);
                // don't start sql run when parent step is also a database execute
                //       connection pool open can be parent step
                if (parentStep != null && parentStep.Type == PacketType.DBSql &&
                    parentStep.DbType == dbType && parentStep.SqlQuery == command.CommandText)
                {
                    // For example, a parent DBSql step for "sqlserver" running "SELECT 1"
                    // suppresses a child with the same type and text. The Step built just above is
                    // then discarded.
                    return null;
                }

                dbStep.DbType = dbType;
                dbStep.SqlQuery = command.CommandText;
                dbStep.Type = PacketType.DBSql;
                // The handler captures command and runs with the finished step, so Elapsed is
                // final. A plan is fetched only when fetching is enabled and
                // HttpUtils.CheckSqlFetchTime accepts the elapsed time. Its errors are logged and
                // never reach the code that finishes the step.
                dbStep.OnFinished += step =>
                {
                    try
                    {
                        if (Settings.Instance.DbSqlFetchPlanEnabled)
                        {
                            if (CaldeDor.Trace.Utils.HttpUtils.CheckSqlFetchTime(step.Elapsed))
                            {
                                DbUtils.FetchSqlExecPlan(step, command);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CaldeDorLogs.Debug("Error while DbSqlFetchPlanEnabled: " + e);
                    }
                };
                // Reads the database name, user and host from the connection string. A command
                // with no Connection throws inside the try and yields null.
                AddTagsFromDbCommand(dbStep, command);

                return dbStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Failed to create new sql report step: " + e);
                return null;
            }
        }

        /// <summary>
        /// Builds a "MongoDB" Msg child that holds the server endpoint, the collection name and the
        /// command details, all read by reflection. Each reading stage has its own try and returns
        /// null on failure.
        /// </summary>
        public static Step createMongoDbStep(dynamic obj)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("db_mongo"));
            }

            string collectionName = null;
            string outHost = null;
            string outPort = null;

            // obj is dynamic and these reads sit outside any try, so a missing Command or
            // Connection member raises a binder exception to the caller.
            object command = obj.Command;
            object connection = obj.Connection;

            try
            {
                object collectionNamespace;
                // The collection name comes from the CollectionNamespace field and then its
                // CollectionName property; if either is missing, collectionName stays null.
                if (MemberAccessor.TryGetFieldValue<object>(command, "CollectionNamespace", out collectionNamespace) &&
                    collectionNamespace != null)
                {
                    MemberAccessor.TryGetPropertyValue<string>(collectionNamespace, "CollectionName", out collectionName);
                }
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while reading collection name for MongoDB: ", e);
                return null;
            }

            try
            {
                object serverValue;
                // An IPEndPoint gives its address and port, and a DnsEndPoint gives its host name
                // and port. Any other server value, or no connection, leaves both host and port
                // null.
                if (connection != null &&
                    MemberAccessor.TryGetPropertyValue<object>(connection, "ServerValue", out serverValue))
                {
                    var ipEndPoint = serverValue as IPEndPoint;
                    if (ipEndPoint != null)
                    {
                        outHost = ipEndPoint.Address.ToString();
                        outPort = ipEndPoint.Port.ToString();
                    }
                    else
                    {
                        var dnsEndPoint = serverValue as DnsEndPoint;
                        if (dnsEndPoint != null)
                        {
                            outHost = dnsEndPoint.Host;
                            outPort = dnsEndPoint.Port.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while create endpoint for MongoDB: ", e);
                return null;
            }

            string operationName = null;
            string documentCommandName = null;
            string documentCommandValue = null;
            try
            {
                object documentSerializer;
                // Reads element 0 of the command document for the command name, then the
                // "documentCommandValue" element when ContainsElement reports it. Each value is
                // taken from its "Value" property and rendered with ToString.
                if (MemberAccessor.TryGetFieldValue<object>(command, "_documentSerializer", out documentSerializer) &&
                    documentSerializer != null)
                {
                    object documentSource;
                    if (MemberAccessor.TryCallMethod<int, object>(documentSerializer, "GetElement", 0, out documentSource) &&
                        documentSource != null)
                    {
                        MemberAccessor.TryGetPropertyValue<string>(documentSource, "OperationType", out operationName);
                        object documentCommandNameObj;
                        if (MemberAccessor.TryGetPropertyValue<object>(documentSource, "Value", out documentCommandNameObj) &&
                            documentCommandNameObj != null)
                        {
                            documentCommandName = documentCommandNameObj.ToString();
                        }
                    }

                    bool isDocumentCommandValueExist;
                    if (MemberAccessor.TryCallMethod<string, bool>(documentSerializer, "ContainsElement",
                            "documentCommandValue", out isDocumentCommandValueExist) && isDocumentCommandValueExist)
                    {
                        object documentCommandValueObj;
                        if (MemberAccessor.TryCallMethod<string, object>(documentSerializer, "GetElement",
                                "documentCommandValue", out documentCommandValueObj) && documentCommandValueObj != null)
                        {
                            object documentCommandValueWrapperObj;
                            if (MemberAccessor.TryGetPropertyValue<object>(documentCommandValueObj, "Value",
                                    out documentCommandValueWrapperObj)
                                && documentCommandValueWrapperObj != null)
                            {
                                documentCommandValue = documentCommandValueWrapperObj.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while parsing mongo command documents: " + e);
                return null;
            }

            try
            {
                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var messageStep = new Step(parentStep);
                messageStep.Type = PacketType.Msg;
                messageStep.OutHost = outHost;
                messageStep.OutPort = outPort;
                messageStep.MessageHash = "MongoDB";
                // With collection "orders", command value "v" and command name "n", the
                // description is "orders :: v n". Null parts become empty text, so a missing
                // collection gives " :: v n".
                messageStep.MessageDesc = collectionName + " :: " + documentCommandValue + " " + documentCommandName;

                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while Create Mongo step: ", e);
                return null;
            }
        }

        /// <summary>
        /// Makes a "RedisCommand" Msg child from a pool manager read at run time and the raw
        /// command arguments. A null pool manager gives an empty host and port.
        /// </summary>
        public static Step CreateServiceStackRedisStep(dynamic clientPoolManager, byte[][] cmd)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("db-redis"));
            }

            try
            {
                var endPointHost = clientPoolManager?.Host ?? string.Empty;
                var endPointPort = clientPoolManager?.Port?.ToString() ?? string.Empty;
                // Each argument is decoded as UTF-8 and joined with spaces, so the arguments
                // "SET", "k" and "v" become "SET k v". A null cmd throws here and yields null.
                var message = string.Join(" ", cmd.Select(b => Encoding.UTF8.GetString(b)));


                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var messageStep = new Step(parentStep);
                messageStep.Type = PacketType.Msg;
                messageStep.OutHost = endPointHost;
                messageStep.OutPort = endPointPort;
                messageStep.MessageHash = "RedisCommand";
                messageStep.MessageDesc = message;

                return messageStep;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while create ServiceStackRedisStep: ", e);
                return null;
            }
        }

        /// <summary>
        /// Maps a command class name to a database type name. The three known providers have fixed
        /// names, the two wrapper types give null, and other names are lower-cased, with a trailing
        /// "Command" removed first.
        /// </summary>
        internal static string GetDbType(string commandTypeName)
        {
            if (commandTypeName == "SqlCommand")
            {
                return "sqlserver";
            }

            if (commandTypeName == "NpgsqlCommand")
            {
                return "postgresql";
            }

            if (commandTypeName == "OracleCommand")
            {
                return "oracle";
            }

            if (commandTypeName == "InterceptableDbCommand" || commandTypeName == "ProfiledDbCommand")
            {
                return null;
            }

            // A name without the suffix is only lower-cased, so "Foo" becomes "foo".
            if (!commandTypeName.EndsWith("Command"))
            {
                return commandTypeName.ToLowerInvariant();
            }

            // 7 is the length of "Command", so "MySqlCommand" becomes "mysql" and "SQLiteCommand"
            // becomes "sqlite".
            return commandTypeName
                .Substring(0, commandTypeName.Length - 7)
                .ToLowerInvariant();
        }

        /// <summary>
        /// Gets host and port from a comma-separated Configuration string. It uses the first entry
        /// that does not start with "ssl=" (in any case) and splits that entry at colons. For
        /// example, "cache1:6380,ssl=true" gives ("cache1", "6380"), and a null Configuration gives
        /// (null, null).
        /// </summary>
        private static Tuple<string, string> GetEndPoint(object redis)
        {
            var endpoint = redis.GetProperty<string>("Configuration").GetValueOrDefault();

            if (endpoint == null)
                return new Tuple<string, string>(null, null);

            string host = null;
            string port = null;

            var split = endpoint.Split(',')
                .FirstOrDefault(x => x.StartsWith("ssl=", StringComparison.OrdinalIgnoreCase) == false)
                ?.Split(':');
            if (split != null)
            {
                host = split[0];
            }

            if (split != null && split.Length > 1)
            {
                port = split[1];
            }

            // "cache1,abortConnect=false" has no port part, so the port falls back to 6379, the
            // standard Redis port.
            if (String.IsNullOrEmpty(port))
            {
                port = "6379";
            }

            return new Tuple<string, string>(host, port);
        }

        public static void AddTagsFromDbCommand(Step step, IDbCommand command)
        {
            // The generic builder parses the connection string as plain key/value pairs, so any
            // provider's string can be read without its own builder type.
            var builder = new DbConnectionStringBuilder {ConnectionString = command.Connection.ConnectionString};
            // Keywords are tried in the order listed, and the first one holding a string value
            // wins; the same holds for user and host.
            step.DbName = GetConnectionStringValue(builder, "database", "Database", "dataSource");
            step.DbUser = GetConnectionStringValue(builder, "user id", "User ID");
            step.OutHost = GetConnectionStringValue(builder, "data source", "server", "Server", "Address",
                "addr", "network address", "host", "Host");
        }

        /// <summary>
        /// Returns the value of the first keyword that is present and holds a string, or null when
        /// none does.
        /// </summary>
        private static string GetConnectionStringValue(DbConnectionStringBuilder builder, params string[] keywords)
        {
            foreach (var keyword in keywords)
                if (builder.TryGetValue(keyword, out var value) && value is string connectionStringValue)
                    return connectionStringValue;

            return null;
        }

        /// <summary>
        /// Shared builder for outbound HTTP steps. It creates an Httpc child of the current step
        /// with a cleaned URL and an upper-cased method, unless the parent is already the same
        /// call.
        /// </summary>
        private static Step CreateStepHttpOutbound(string txId, string method, Uri uri)
        {
            if (Settings.Instance.ExpandTransactionLevel)
            {
                Tracer.Instance.StartTransaction(CreateStepBlankTransaction("httpc"));
            }

            try
            {
                var parentStep = ActiveTransaction.Instance.Transaction?.CurrentStep;
                if (parentStep == null)
                {
                    return null;
                }

                var step = new Step(parentStep);

                try
                {
                    // prevent duplicated httpc    
                    // 약간의 차이에 대한 문제는 일단 고려하지 않는다.
                    bool isDup = (parentStep != null)
                                 && parentStep.Type == PacketType.Httpc
                                 && parentStep.HttpMethod.Equals(method, StringComparison.OrdinalIgnoreCase)
                                 && parentStep.HttpUrl.Equals(UriHelpers.CleanUri(uri, false, false), StringComparison.OrdinalIgnoreCase);

                    if (isDup)
                    {
                        return null;
                    }
                }
                catch (Exception e)
                {
                    CaldeDorLogs.Debug("Error while creating duplicated http step: ", e);
                }

                step.Type = PacketType.Httpc;
                // The URI is cleaned a second time here, with the same flags used in the duplicate
                // check, so the stored URL matches what was compared.
                step.HttpUrl = UriHelpers.CleanUri(uri, false, false);
                // A null method leaves HttpMethod null; "post" becomes "POST".
                step.HttpMethod = method?.ToUpperInvariant();
                return step;
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Error while Create Http Outbound Step: ", e);
                return null;
            }
        }
    }
}
