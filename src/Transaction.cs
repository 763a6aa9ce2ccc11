using System.Collections.Generic;

namespace CaldeDor.Trace
{
    /// <summary>
    /// The steps of one request or blank transaction, in the order they were added.
    /// </summary>
    public class Transaction
    {
        private readonly List<Step> steps = new List<Step>();

        public Transaction(Step transactionStep)
        {
            TransactionStep = transactionStep;
            CurrentStep = transactionStep;
            Add(transactionStep);
        }

        public Step TransactionStep { get; }

        /// <summary>
        /// The innermost open section, the root when none is open.
        /// </summary>
        public Step CurrentStep { get; set; }

        public int MethodHookDepth { get; set; }

        internal bool Ended { get; set; }

        /// <summary>
        /// A copy of the steps, taken under the lock that guards adding.
        /// </summary>
        public IReadOnlyList<Step> Steps
        {
            get
            {
                lock (steps)
                {
                    return new List<Step>(steps);
                }
            }
        }

        internal void Add(Step step)
        {
            step.Transaction = this;
            lock (steps)
            {
                steps.Add(step);
            }
        }
    }
}
