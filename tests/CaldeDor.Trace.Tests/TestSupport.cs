/*
 * Shared helpers for the tracer tests: a scope that snapshots the global Settings and restores
 * them, a capture of standard output around an action, a wrapper that runs code inside a
 * transaction it starts and ends, an in-memory SQLite database with sample rows, and direct calls
 * into DbCommandSection. InTransaction builds on Output, so anything the tracer prints while the
 * transaction ends is captured instead of reaching the test log.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Example;
using CaldeDor.Trace.Sections;
using Mono.Data.Sqlite;

// Settings and standard output are global: no test runs beside another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CaldeDor.Trace.Tests
{
    /// <summary>
    /// Saves every setting and puts them back when disposed.
    /// </summary>
    internal sealed class SettingsScope : IDisposable
    {
        /// <summary>
        /// The field initializer takes the snapshot, so it holds the settings as they were when the
        /// scope was constructed; create the scope before a test changes anything. Every public
        /// instance property of Settings is read from the singleton.
        /// </summary>
        private readonly Dictionary<PropertyInfo, object> saved = typeof(Settings)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .ToDictionary(p => p, p => p.GetValue(Settings.Instance));

        public void Dispose()
        {
            foreach (var setting in saved)
            {
                setting.Key.SetValue(Settings.Instance, setting.Value);
            }
        }
    }

    internal static class Traced
    {
        /// <summary>
        /// What the tracer writes to standard output while the action runs.
        /// </summary>
        public static string Output(Func<Task> action)
        {
            // The previous writer is kept so the finally block can restore it even when the action
            // throws; the exception then propagates and no text is returned.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action().GetAwaiter().GetResult();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        /// <summary>
        /// Runs the action inside a transaction that the caller started, and returns it ended.
        /// </summary>
        public static Transaction InTransaction(Action action)
        {
            var root = Tracer.Instance.StartTransaction(new Step(null, false));
            // This is read right after the start and before the action runs, so the caller still
            // gets the transaction this helper began once it is no longer active.
            var transaction = ActiveTransaction.Instance.Transaction;
            Output(() =>
            {
                try
                {
                    action();
                }
                finally
                {
                    // Ending in finally means a throwing action still leaves no transaction active
                    // for later tests.
                    Tracer.Instance.EndTransaction(root);
                }

                return Task.CompletedTask;
            });
            return transaction;
        }

        public static SqliteConnection OpenDatabase(string connectionString = "Data Source=:memory:;Database=shop;User ID=app")
        {
            // Each :memory: connection has its own database, so every call gets a fresh table
            // holding the two rows.
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            new SqliteCommand("CREATE TABLE items (id INTEGER PRIMARY KEY, name TEXT); " +
                              "INSERT INTO items (name) VALUES ('hammer'), ('saw');", connection).ExecuteNonQuery();
            return connection;
        }

        public static object ExecuteScalar(DbCommand command)
        {
            // Passes call-site values built from DbCommand's ExecuteScalar and its module, so
            // tests reach the section without a hooked caller.
            return DbCommandSection.ExecuteScalar(command, CallSite.Callvirt,
                CallSite.Token(typeof(DbCommand), "ExecuteScalar"), CallSite.Mvid(typeof(DbCommand)));
        }

        public static int ExecuteNonQuery(DbCommand command)
        {
            return DbCommandSection.ExecuteNonQuery(command, CallSite.Callvirt,
                CallSite.Token(typeof(DbCommand), "ExecuteNonQuery"), CallSite.Mvid(typeof(DbCommand)));
        }
    }
}
