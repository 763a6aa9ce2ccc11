using System;
using CaldeDor.Trace.Configuration;

namespace CaldeDor.Trace
{
    /// <summary>
    /// The debug log: one line to standard error, only while the debug setting is on.
    /// </summary>
    public static class CaldeDorLogs
    {
        public static void Debug(string message)
        {
            if (Settings.Instance.Debug)
            {
                Console.Error.WriteLine("[CaldeDor] " + message.Replace("\r", "").Replace("\n", " "));
            }
        }

        public static void Debug(string message, Exception e)
        {
            Debug(message + " " + e);
        }
    }
}
