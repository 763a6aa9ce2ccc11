using System.Threading;

namespace CaldeDor.Trace
{
    /// <summary>
    /// The transaction of the current logical call flow. It is kept in an AsyncLocal, so it follows
    /// await from the request hook into the calls the request makes.
    /// </summary>
    public class ActiveTransaction
    {
        private readonly AsyncLocal<Transaction> transaction = new AsyncLocal<Transaction>();

        public static ActiveTransaction Instance { get; } = new ActiveTransaction();

        public Transaction Transaction
        {
            get { return transaction.Value; }
            set { transaction.Value = value; }
        }
    }
}
