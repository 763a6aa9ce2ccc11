/*
 * Keeps the step tree of the transaction held in ActiveTransaction. StartTransaction sets a root
 * when none is active, StartSection and AddSection hang steps under CurrentStep, and EndSection
 * moves CurrentStep back to the parent. A root that ends with its last section ends the
 * transaction once CurrentStep comes back to it; any other root waits for EndTransaction. Ending
 * finishes the root, clears ActiveTransaction if it still holds that transaction, and writes one
 * indented line per step.
 */
using System;
using System.Text;

namespace CaldeDor.Trace
{
    /// <summary>
    /// Opens transactions, nests sections under the current step, and writes each finished
    /// transaction to standard output, one line per step.
    /// </summary>
    public class Tracer
    {
        /// <summary>
        /// Writes are serialized so that the lines of two transactions ending at once do not
        /// interleave.
        /// </summary>
        private static readonly object WriteLock = new object();

        public static Tracer Instance { get; } = new Tracer();

        /// <summary>
        /// Opens a transaction for the step unless one is active, and returns the root of the
        /// transaction that is active afterwards.
        /// </summary>
        public Step StartTransaction(Step step)
        {
            if (step == null)
            {
                return null;
            }

            var transaction = ActiveTransaction.Instance.Transaction;
            // Only the first call in a flow creates the transaction. A later call returns the
            // existing root and leaves its own step unused.
            if (transaction == null)
            {
                transaction = new Transaction(step);
                // The AsyncLocal value set here flows on into the code this flow runs and awaits
                // afterwards.
                ActiveTransaction.Instance.Transaction = transaction;
            }

            return transaction.TransactionStep;
        }

        public Step StartSection(Step step)
        {
            var transaction = ActiveTransaction.Instance.Transaction;
            if (step == null || transaction == null)
            {
                return null;
            }

            // Parent is set before Add so the written depth is right. Making the step current
            // nests later sections under it until EndSection.
            step.Parent = transaction.CurrentStep;
            transaction.Add(step);
            transaction.CurrentStep = step;
            return step;
        }

        public void AddSection(Step step)
        {
            var transaction = ActiveTransaction.Instance.Transaction;
            if (step == null || transaction == null)
            {
                return;
            }

            // The step is finished at once and never becomes CurrentStep, so an AddSection
            // directly under such a root ends the transaction straight away.
            step.Parent = transaction.CurrentStep;
            transaction.Add(step);
            step.Finish();
            EndIfNoSectionOpen(transaction);
        }

        public void EndSection(Step step)
        {
            var transaction = step?.Transaction;
            if (transaction == null)
            {
                return;
            }

            // Only the first Finish counts, so a second EndSection keeps the first Elapsed.
            step.Finish();
            // Ending an outer step while an inner one is still open leaves CurrentStep on the
            // inner step.
            if (transaction.CurrentStep == step)
            {
                transaction.CurrentStep = step.Parent ?? transaction.TransactionStep;
            }

            EndIfNoSectionOpen(transaction);
        }

        public void SetException(Step step, Exception exception)
        {
            if (step == null || exception == null)
            {
                return;
            }

            step.Error = true;
            step.ErrorType = exception.GetType().FullName;
            step.ErrorMsg = exception.Message;
        }

        public void EndTransaction(Step step)
        {
            var transaction = step?.Transaction;
            // Ended stops a second write, as when EndIfNoSectionOpen and an explicit
            // EndTransaction both reach the same transaction.
            if (transaction == null || transaction.Ended)
            {
                return;
            }

            transaction.Ended = true;
            transaction.TransactionStep.Finish();
            // Clears the slot only if this flow still holds this transaction, so a newer
            // transaction started in the flow is kept.
            if (ActiveTransaction.Instance.Transaction == transaction)
            {
                ActiveTransaction.Instance.Transaction = null;
            }

            Write(transaction);
        }

        private void EndIfNoSectionOpen(Transaction transaction)
        {
            var root = transaction.TransactionStep;
            // A root made with endsWithLastSection false never ends here.
            if (root.EndsWithLastSection && transaction.CurrentStep == root)
            {
                EndTransaction(root);
            }
        }

        private static void Write(Transaction transaction)
        {
            var text = new StringBuilder();
            foreach (var step in transaction.Steps)
            {
                var depth = 0;
                // Depth counts parents: the root is 0, and a section under the root is 1, indented
                // two spaces.
                for (var parent = step.Parent; parent != null; parent = parent.Parent)
                {
                    depth++;
                }

                text.Append(' ', depth * 2).Append(step.Type);
                // Only non-empty strings, true bools and every long are printed, so Elapsed always
                // appears, even at 0; a false Error, null fields and Parent are left out.
                foreach (var property in typeof(Step).GetProperties())
                {
                    var value = property.GetValue(step);
                    if (value is string && (string)value != "" || value is bool && (bool)value || value is long)
                    {
                        // Line breaks are escaped so that a multi-line SQL query stays on its
                        // step's one line.
                        var shown = value.ToString().Replace("\r", "\\r").Replace("\n", "\\n");
                        text.Append(' ').Append(property.Name).Append('=').Append(shown);
                    }
                }

                text.AppendLine();
            }

            lock (WriteLock)
            {
                Console.Out.Write(text.ToString());
                Console.Out.Flush();
            }
        }
    }
}
