using System.Linq;
using CaldeDor.Trace.Sections;
using Mono.Data.Sqlite;
using Xunit;

namespace CaldeDor.Trace.Tests
{
    public class DbCommandSectionTests
    {
        [Fact]
        public void ExecuteScalarInsideATransactionRecordsASqliteStep()
        {
            using (var connection = new SqliteConnection("Data Source=:memory:"))
            {
                connection.Open();
                var command = new SqliteCommand("SELECT 6 * 7", connection);
                var root = Tracer.Instance.StartTransaction(new Step(null, false));

                var result = DbCommandSection.ExecuteScalar(command, CallSite.Callvirt,
                    CallSite.Token(typeof(System.Data.Common.DbCommand), "ExecuteScalar"), CallSite.Mvid(typeof(System.Data.Common.DbCommand)));

                var transaction = ActiveTransaction.Instance.Transaction;
                Tracer.Instance.EndTransaction(root);
                Assert.Equal(42L, result);
                var step = transaction.Steps.Single(s => s.Type == PacketType.DBSql);
                Assert.Equal("sqlite", step.DbType);
                Assert.Equal("SELECT 6 * 7", step.SqlQuery);
                Assert.Equal(":memory:", step.OutHost);
                Assert.Same(root, step.Parent);
            }
        }
    }
}
