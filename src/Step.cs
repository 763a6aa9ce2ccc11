using System;
using System.Diagnostics;

namespace CaldeDor.Trace
{
    /// <summary>
    /// One timed piece of a transaction. Its clock starts when it is made and stops when it ends.
    /// </summary>
    public class Step
    {
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        private bool finished;

        public Step() : this(null, true)
        {
        }

        public Step(Step parent) : this(parent, true)
        {
        }

        /// <summary>
        /// A root made with endsWithLastSection true ends its transaction by itself as soon as no
        /// section is open in it; a root made with false is ended by Tracer.EndTransaction.
        /// </summary>
        public Step(Step parent, bool endsWithLastSection)
        {
            Parent = parent;
            EndsWithLastSection = endsWithLastSection;
        }

        public PacketType Type { get; set; }
        public string MessageHash { get; set; }
        public string MessageDesc { get; set; }
        public string HttpUrl { get; set; }
        public string HttpMethod { get; set; }
        public string HttpRequestHeadersHost { get; set; }
        public string HttpRequestIpAddr { get; set; }
        public string UserId { get; set; }
        public string OutHost { get; set; }
        public string OutPort { get; set; }
        public bool Error { get; set; }
        public string ErrorMsg { get; set; }
        public string ErrorType { get; set; }
        public string DbType { get; set; }
        public string SqlQuery { get; set; }
        public string DbName { get; set; }
        public string DbUser { get; set; }
        public string SqlPlan { get; set; }

        /// <summary>
        /// Milliseconds from the making of the step to its end.
        /// </summary>
        public long Elapsed { get; private set; }

        public Step Parent { get; internal set; }

        internal bool EndsWithLastSection { get; }

        internal Transaction Transaction { get; set; }

        public event Action<Step> OnFinished;

        internal void Finish()
        {
            if (finished)
            {
                return;
            }

            finished = true;
            stopwatch.Stop();
            Elapsed = stopwatch.ElapsedMilliseconds;
            OnFinished?.Invoke(this);
        }
    }
}
