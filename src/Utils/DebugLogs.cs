namespace CaldeDor.Trace.Utils
{
    /// <summary>
    /// The same debug log as CaldeDorLogs.Debug, for callers that hold an instance.
    /// </summary>
    public class DebugLogs
    {
        public static DebugLogs Instance { get; } = new DebugLogs();

        public void Log(string message)
        {
            CaldeDorLogs.Debug(message);
        }
    }
}
