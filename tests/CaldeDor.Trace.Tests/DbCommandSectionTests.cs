/*
 * Tests for traced database calls made through DbCommandSection, IDbCommandSection,
 * DataAdapterSection and the Traced helpers, against a SQLite database from Traced.OpenDatabase
 * whose items table holds two rows, "hammer" and "saw". Most tests run the call inside
 * Traced.InTransaction and then read the single DBSql step from the returned transaction's Steps.
 * Section methods are called the way rewritten call sites call them: target, arguments, then an
 * opcode, a metadata token and a module id taken from CallSite. Further tests cover plan fetching,
 * nested and blank transactions, disabled sections, failures, db type names, token fallback and
 * MethodBuilder filters.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Emit;
using CaldeDor.Trace.Example;
using CaldeDor.Trace.Sections;
using CaldeDor.Trace.Utils;
using Mono.Data.Sqlite;
using Xunit;

namespace CaldeDor.Trace.Tests
{
    public class DbCommandSectionTests
    {
        /// <summary>
        /// The connection string supplies DbName from "Database=shop" or "dataSource=depot", DbUser
        /// from "User ID=app" or null when absent, and OutHost ":memory:" from Data Source.
        /// </summary>
        [Theory]
        [InlineData("Data Source=:memory:;Database=shop;User ID=app", "shop", "app")]
        [InlineData("Data Source=:memory:;dataSource=depot", "depot", null)]
        public void DbCommandCallInsideATransactionRecordsASqliteStep(string connectionString, string dbName, string dbUser)
        {
            using (var connection = Traced.OpenDatabase(connectionString))
            {
                object result = null;
                var transaction = Traced.InTransaction(() =>
                    result = Traced.ExecuteScalar(new SqliteCommand("SELECT COUNT(*) FROM items", connection)));

                // SQLite returns COUNT(*) as a 64-bit integer, so the expected value is 2L rather
                // than 2.
                Assert.Equal(2L, result);
                var step = transaction.Steps.Single(s => s.Type == PacketType.DBSql);
                Assert.Equal(new[] { "sqlite", "SELECT COUNT(*) FROM items", dbName, dbUser, ":memory:" },
                    new[] { step.DbType, step.SqlQuery, step.DbName, step.DbUser, step.OutHost });
                // With no section open, the step's parent is the transaction's root step.
                Assert.Same(transaction.TransactionStep, step.Parent);
            }
        }

        [Fact]
        public void AsyncDbCommandCallsRecordTheirStepsAndResults()
        {
            using (var connection = Traced.OpenDatabase())
            {
                var command = new SqliteCommand("UPDATE items SET name = upper(name)", connection);
                object rows = null;
                // The section returns the task as object; Result waits for it. The UPDATE touches
                // both rows, so the count is 2.
                var transaction = Traced.InTransaction(() => rows = ((System.Threading.Tasks.Task<int>)DbCommandSection.ExecuteNonQueryAsync(
                    command, null, CallSite.Callvirt,
                    CallSite.Token(typeof(DbCommand), "ExecuteNonQueryAsync", typeof(System.Threading.CancellationToken)),
                    CallSite.Mvid(typeof(DbCommand)))).Result);

                Assert.Equal(2, rows);
                Assert.Equal("UPDATE items SET name = upper(name)", transaction.Steps.Single(s => s.Type == PacketType.DBSql).SqlQuery);
            }
        }

        [Fact]
        public void IDbCommandCallInsideATransactionRecordsASqliteStep()
        {
            using (var connection = Traced.OpenDatabase())
            {
                // Declaring the command as IDbCommand routes the call through IDbCommandSection
                // with an interface token. The INSERT adds one row.
                IDbCommand command = new SqliteCommand("INSERT INTO items (name) VALUES ('drill')", connection);
                var rows = 0;
                var transaction = Traced.InTransaction(() => rows = IDbCommandSection.ExecuteNonQuery(command, CallSite.Callvirt,
                    CallSite.Token(typeof(IDbCommand), "ExecuteNonQuery"), CallSite.Mvid(typeof(IDbCommand))));

                Assert.Equal(1, rows);
                var step = transaction.Steps.Single(s => s.Type == PacketType.DBSql);
                Assert.Equal("sqlite", step.DbType);
                Assert.Equal("INSERT INTO items (name) VALUES ('drill')", step.SqlQuery);
            }
        }

        [Fact]
        public void DataAdapterFillRecordsTheAdapterStepAndFillsTheRows()
        {
            using (var connection = Traced.OpenDatabase())
            {
                var dataSet = new DataSet();
                var adapter = new SqliteDataAdapter("SELECT id, name FROM items", connection);
                // The same Fill token is used again for the null-adapter call below.
                var fillToken = CallSite.Token(typeof(DbDataAdapter), "Fill", typeof(DataSet));
                var transaction = Traced.InTransaction(() =>
                    DataAdapterSection.Fill(adapter, dataSet, CallSite.Callvirt, fillToken, CallSite.Mvid(typeof(DbDataAdapter))));

                Assert.Equal(2, dataSet.Tables[0].Rows.Count);
                var step = transaction.Steps.Single(s => s.Type == PacketType.DBSql);
                Assert.Equal("sqlite", step.DbType);
                Assert.Equal("SELECT id, name FROM items", step.SqlQuery);
                // A null adapter gives ArgumentNullException rather than being passed over
                // silently.
                Assert.Throws<ArgumentNullException>(() =>
                    DataAdapterSection.Fill(null, dataSet, CallSite.Callvirt, fillToken, CallSite.Mvid(typeof(DbDataAdapter))));
            }
        }

        [Fact]
        public void CallInsideAnOpenDbStepOfTheSameSqlMakesNoSecondStep()
        {
            using (var connection = Traced.OpenDatabase())
            {
                Step open = null;
                var transaction = Traced.InTransaction(() =>
                {
                    // The hand-opened DBSql step for "SELECT 1" is the current section while both
                    // commands run.
                    open = Tracer.Instance.StartSection(new Step { Type = PacketType.DBSql, DbType = "sqlite", SqlQuery = "SELECT 1" });
                    Assert.Equal(1L, Traced.ExecuteScalar(new SqliteCommand("SELECT 1", connection)));
                    Traced.ExecuteScalar(new SqliteCommand("SELECT 2", connection));
                    Tracer.Instance.EndSection(open);
                });

                // Skip(2).Single() requires exactly three steps: the root, the hand-opened step,
                // and the "SELECT 2" step under it. Running "SELECT 1" again inside its own open
                // step adds none.
                Assert.Same(open, transaction.Steps.Skip(2).Single().Parent);
                Assert.Equal("SELECT 2", transaction.Steps[2].SqlQuery);
            }
        }

        /// <summary>
        /// Enabled with a threshold of 0 always fetches, because any elapsed value is at least 0; a
        /// threshold of 60000 is not reached by this short update; disabled never fetches.
        /// </summary>
        [Theory]
        [InlineData(true, 0, true)]
        [InlineData(true, 60000, false)]
        [InlineData(false, 0, false)]
        public void PlanIsFetchedOnlyWhenEnabledAndElapsedReachesTheThreshold(bool enabled, long threshold, bool fetched)
        {
            using (new SettingsScope())
            using (var connection = Traced.OpenDatabase())
            {
                Settings.Instance.DbSqlFetchPlanEnabled = enabled;
                Settings.Instance.DbSqlFetchPlanTime = threshold;
                var command = new SqliteCommand("UPDATE items SET name = 'x' WHERE name = 'saw'", connection);
                var transaction = Traced.InTransaction(() => Assert.Equal(1, Traced.ExecuteNonQuery(command)));

                var plan = transaction.Steps.Single(s => s.Type == PacketType.DBSql).SqlPlan;
                // For SQLite the plan is run as "EXPLAIN QUERY PLAN" plus the command's SQL, and
                // the test expects its rows to mention a scan of items.
                Assert.Equal(fetched, plan != null && plan.Contains("SCAN items"));
                // The command's SQL is restored after the plan runs, so it still holds the
                // original UPDATE.
                Assert.Equal("UPDATE items SET name = 'x' WHERE name = 'saw'", command.CommandText);
            }
        }

        [Fact]
        public void PlanThatFailsLeavesTheCallsResultUntouched()
        {
            using (new SettingsScope())
            using (var connection = Traced.OpenDatabase())
            {
                Settings.Instance.DbSqlFetchPlanEnabled = true;
                var names = "";
                var transaction = Traced.InTransaction(() =>
                {
                    // The plan of a reader that is still open cannot run on its command.
                    using (var reader = (DbDataReader)DbCommandSection.ExecuteReader(
                        new SqliteCommand("SELECT name FROM items ORDER BY id", connection), CallSite.Callvirt,
                        CallSite.Token(typeof(DbCommand), "ExecuteReader", Type.EmptyTypes), CallSite.Mvid(typeof(DbCommand))))
                    {
                        while (reader.Read())
                        {
                            names += reader.GetString(0) + " ";
                        }
                    }
                });

                // Both names still arrive in id order. SqlPlan is set only after every plan row
                // has been read, so a plan run that throws leaves it null.
                Assert.Equal("hammer saw ", names);
                Assert.Null(transaction.Steps.Single(s => s.Type == PacketType.DBSql).SqlPlan);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DbCallOutsideATransactionIsABlankTransactionOnlyWithExpandTransactionLevel(bool expand)
        {
            using (new SettingsScope())
            using (var connection = Traced.OpenDatabase())
            {
                // With the setting on, a call outside any transaction is expected to be written as
                // a blank transaction; with it off, nothing is written.
                Settings.Instance.ExpandTransactionLevel = expand;
                object result = null;
                var written = Traced.Output(() =>
                {
                    result = Traced.ExecuteScalar(new SqliteCommand("SELECT 7", connection));
                    // Output takes a task-returning function, so the synchronous body returns a
                    // completed task.
                    return System.Threading.Tasks.Task.CompletedTask;
                });

                Assert.Equal(7L, result);
                // Either way, no transaction stays active after the call.
                Assert.Null(ActiveTransaction.Instance.Transaction);
                var lines = written.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(expand ? 2 : 0, lines.Length);
                if (expand)
                {
                    Assert.StartsWith("Httpc HttpUrl=db HttpMethod=db Elapsed=", lines[0]);
                    // The default connection from OpenDatabase carries DbName "shop" and DbUser
                    // "app", which appear on the child line.
                    Assert.StartsWith("  DBSql OutHost=:memory: DbType=sqlite SqlQuery=SELECT 7 DbName=shop DbUser=app Elapsed=", lines[1]);
                }
            }
        }

        [Fact]
        public void DisabledSectionsRunTheCallWithoutAStep()
        {
            using (new SettingsScope())
            using (var connection = Traced.OpenDatabase())
            {
                // All three names are disabled, so each call must still give its normal result
                // while the only step left is the root.
                Settings.Instance.DisabledSections = new[] { "DB_CALL", "ExecuteReader", "DATA_ADAPTER" };
                var dataSet = new DataSet();
                object scalar = null, viaInterface = null;
                var transaction = Traced.InTransaction(() =>
                {
                    scalar = Traced.ExecuteScalar(new SqliteCommand("SELECT 1", connection));
                    viaInterface = IDbCommandSection.ExecuteScalar(new SqliteCommand("SELECT 2", connection), CallSite.Callvirt,
                        CallSite.Token(typeof(IDbCommand), "ExecuteScalar"), CallSite.Mvid(typeof(IDbCommand)));
                    DataAdapterSection.Fill(new SqliteDataAdapter("SELECT * FROM items", connection), dataSet, CallSite.Callvirt,
                        CallSite.Token(typeof(DbDataAdapter), "Fill", typeof(DataSet)), CallSite.Mvid(typeof(DbDataAdapter)));
                });

                Assert.Equal(new object[] { 1L, 2L, 2 }, new object[] { scalar, viaInterface, dataSet.Tables[0].Rows.Count });
                Assert.Single(transaction.Steps);
            }
        }

        [Fact]
        public void BadSqlIsRecordedOnTheStepAndTheSameExceptionReachesTheCaller()
        {
            using (var connection = Traced.OpenDatabase())
            {
                Exception thrown = null;
                var transaction = Traced.InTransaction(() =>
                    thrown = Record.Exception(() => Traced.ExecuteNonQuery(new SqliteCommand("DELETE FROM nowhere", connection))));

                // The SQLite exception reaches the caller unchanged, and the step records its full
                // type name and message.
                Assert.IsType<SqliteException>(thrown);
                var step = transaction.Steps.Single(s => s.Type == PacketType.DBSql);
                Assert.True(step.Error);
                Assert.Equal(typeof(SqliteException).FullName, step.ErrorType);
                Assert.Equal(thrown.Message, step.ErrorMsg);
            }
        }

        /// <summary>
        /// SqlDataAdapter is read as SqlCommand and SqliteDataAdapter as SqliteCommand. DataSet
        /// does not end in "DataAdapter", so its own name goes to the mapping unchanged and is
        /// expected to give "dataset".
        /// </summary>
        [Theory]
        [InlineData(typeof(SqlDataAdapter), "sqlserver")]
        [InlineData(typeof(SqliteDataAdapter), "sqlite")]
        [InlineData(typeof(DataSet), "dataset")]
        public void DbTypeComesFromTheClassName(Type adapterType, string dbType)
        {
            Assert.Equal(dbType, DbUtils.GetDbType(adapterType));
        }

        [Fact]
        public void TokenThatDoesNotNameTheMethodFallsBackToTheConcreteType()
        {
            using (var connection = Traced.OpenDatabase())
            {
                var command = new SqliteCommand("SELECT 5", connection);
                var otherMethod = CallSite.Token(typeof(DbCommand), "ExecuteNonQuery");
                const int unresolvable = 0x06FFFFFF;

                // A token naming ExecuteNonQuery, and a token that resolves to no method at all,
                // still run ExecuteScalar on the concrete command and return 5.
                Assert.Equal(5L, DbCommandSection.ExecuteScalar(command, CallSite.Callvirt, otherMethod, CallSite.Mvid(typeof(DbCommand))));
                Assert.Equal(5L, DbCommandSection.ExecuteScalar(command, CallSite.Callvirt, unresolvable, CallSite.Mvid(typeof(DbCommand))));
            }
        }

        [Fact]
        public void FiltersThatFitNothingMakeBuildThrow()
        {
            var builder = MethodBuilder<Func<DbCommand, object>>.Start(0, 0, CallSite.Callvirt, "ExecuteScalar")
                .WithConcreteType(typeof(DbCommand));

            // "System.Data.*" fits DbCommand.ExecuteScalar, so Build succeeds.
            Assert.NotNull(builder.WithNamespaceAndNameFilters("System.Data.*").Build());
            // "System.Web.*" and "Fill" fit nothing on DbCommand, so Build throws
            // MissingMethodException.
            Assert.Throws<MissingMethodException>(() => builder.WithNamespaceAndNameFilters("System.Web.*", "Fill").Build());
        }
    }
}
