using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace CaldeDor.Trace.Utils
{
    public static class DbUtils
    {
        /// <summary>
        /// The db type of a data adapter class, mapped as StepFactory maps command classes:
        /// SqliteDataAdapter is read as SqliteCommand and gives "sqlite".
        /// </summary>
        public static string GetDbType(Type adapterType)
        {
            var name = adapterType.Name;
            return StepFactory.GetDbType(name.EndsWith("DataAdapter")
                ? name.Substring(0, name.Length - "DataAdapter".Length) + "Command"
                : name);
        }

        /// <summary>
        /// Runs the db type's plan statement (a prefix before the command's own SQL) on the same
        /// command and puts the rows on the step as text; other db types get no plan. The command's
        /// SQL is put back. Failures reach the caller.
        /// </summary>
        public static void FetchSqlExecPlan(Step step, DbCommand command)
        {
            string prefix;
            switch (step.DbType)
            {
                case "postgresql":
                case "mysql":
                    prefix = "EXPLAIN ";
                    break;
                case "sqlite":
                    prefix = "EXPLAIN QUERY PLAN ";
                    break;
                default:
                    return;
            }

            var sql = command.CommandText;
            try
            {
                command.CommandText = prefix + sql;
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        rows.Add(string.Join(" ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)));
                    }
                }

                step.SqlPlan = string.Join("\n", rows);
            }
            finally
            {
                command.CommandText = sql;
            }
        }
    }
}
