/*
 * Checks how the tracer builds a transaction's step tree: hook pre and post actions push and pop
 * steps, sections nest under whichever step is current, hook calls outside a transaction have no
 * effect, and ending the last open section of a directly started transaction ends and prints it.
 * Tests run through Traced.InTransaction or Traced.Output and read state captured inside the
 * action.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using CaldeDor.Trace.Sections;
using Mono.Data.Sqlite;
using Xunit;

namespace CaldeDor.Trace.Tests
{
    public class TracerTests
    {
        [Fact]
        public void HookedMethodsNestTheirStepsAndCloseInOrder()
        {
            using (var connection = Traced.OpenDatabase())
            {
                Transaction open = null;
                var transaction = Traced.InTransaction(() =>
                {
                    HookMethodSection.PreAction("Shop.Checkout");
                    HookMethodSection.PreAction("Shop.Total");
                    Traced.ExecuteScalar(new SqliteCommand("SELECT 1", connection));
                    HookMethodSection.PostAction();
                    HookMethodSection.PostAction();
                    open = ActiveTransaction.Instance.Transaction;
                });

                var steps = transaction.Steps;
                // Steps keep insertion order: index 0 is the transaction step, then the two hooked
                // methods, then the step added by the query.
                Assert.Equal(new[] { "Shop.Checkout", "Shop.Total" }, steps.Skip(1).Take(2).Select(s => s.MessageDesc));
                Assert.True(steps.Skip(1).Take(2).All(s => s.MessageHash == "HookMethod"));
                // Comparing the parents of every step after the first with the first three also
                // proves there are exactly four steps, so the query added one step, parented under
                // Shop.Total.
                Assert.Equal(new[] { steps[0], steps[1], steps[2] }, steps.Skip(1).Select(s => s.Parent));
                // open was captured before the helper ended the transaction, so the two post
                // actions alone must have returned the current step to the root and the hook depth
                // to zero.
                Assert.Same(transaction.TransactionStep, open.CurrentStep);
                Assert.Equal(0, open.MethodHookDepth);
            }
        }

        [Fact]
        public void HookedMethodOutsideATransactionRecordsNothingAndEndsNoStepItDidNotOpen()
        {
            var written = Traced.Output(() =>
            {
                HookMethodSection.PreAction("Shop.Checkout");
                HookMethodSection.PostAction();
                return Task.CompletedTask;
            });

            Assert.Null(ActiveTransaction.Instance.Transaction);
            // Empty output shows the hooks alone neither started nor wrote a transaction.
            Assert.Equal("", written);

            // The pre call opened no step, so the post call leaves the transaction begun in between open.
            Transaction begun = null;
            Traced.Output(() =>
            {
                HookMethodSection.PreAction("Worker.Run");
                var root = Tracer.Instance.StartTransaction(new Step { HttpUrl = "job" });
                HookMethodSection.PostAction();
                begun = ActiveTransaction.Instance.Transaction;
                Tracer.Instance.EndTransaction(root);
                return Task.CompletedTask;
            });

            Assert.NotNull(begun);
            // Only the root step is present, so neither hook call added a step to the transaction.
            Assert.Equal(new[] { begun.TransactionStep }, begun.Steps);
        }

        [Fact]
        public void SectionsNestUnderTheCurrentStepAndCompleteStepsEndAtOnce()
        {
            Step outer = null, inner = null, message = null;
            var transaction = Traced.InTransaction(() =>
            {
                outer = Tracer.Instance.StartSection(new Step());
                inner = Tracer.Instance.StartSection(new Step());
                Tracer.Instance.EndSection(inner);
                message = new Step { Type = PacketType.Msg };
                // A Msg step is attached under the current step, outer, but as the next assertion
                // shows it does not become current itself.
                Tracer.Instance.AddSection(message);
                Assert.Same(outer, ActiveTransaction.Instance.Transaction.CurrentStep);
                Tracer.Instance.EndSection(outer);
            });

            Assert.Equal(new[] { transaction.TransactionStep, outer, inner, message }, transaction.Steps);
            // message has outer as its parent because inner had already ended when message was
            // added.
            Assert.Equal(new[] { null, transaction.TransactionStep, outer, outer }, transaction.Steps.Select(s => s.Parent));
            Assert.Same(transaction.TransactionStep, transaction.CurrentStep);
        }

        [Fact]
        public void BlankTransactionEndsAndIsWrittenOnceNoSectionIsOpen()
        {
            Transaction afterInner = null;
            var written = Traced.Output(() =>
            {
                Tracer.Instance.StartTransaction(new Step { HttpUrl = "job" });
                var first = Tracer.Instance.StartSection(new Step { Type = PacketType.Msg, MessageHash = "first" });
                Tracer.Instance.StartSection(new Step { Type = PacketType.Msg, MessageHash = "second" });
                Tracer.Instance.EndSection(ActiveTransaction.Instance.Transaction.CurrentStep);
                // The transaction is still active after the inner section ends, so it stays open
                // while 'first' is open.
                afterInner = ActiveTransaction.Instance.Transaction;
                Tracer.Instance.EndSection(first);
                return Task.CompletedTask;
            });

            Assert.NotNull(afterInner);
            Assert.Null(ActiveTransaction.Instance.Transaction);
            // EndTransaction is never called, so ending 'first' is what ended and wrote the
            // transaction: three non-empty lines, the transaction's own line first and the
            // 'second' section, two levels down, indented four spaces last.
            var lines = written.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("Httpc HttpUrl=job Elapsed=", lines[0]);
            Assert.StartsWith("    Msg MessageHash=second Elapsed=", lines[2]);
        }
    }
}
