/*
 * Wraps calls to the DbCommand reader, non-query and scalar methods, sync and async, so each
 * execution can be recorded as a trace section. Each hook first rebuilds a delegate to the
 * original method with MethodBuilder from the module pointer, metadata token and opcode it is
 * given, and logs and rethrows if that fails. If the "DB_CALL" section is disabled, it calls
 * straight through. Otherwise it starts a step from StepFactory.CreateDbStep, records any
 * exception on that step and ends it in a finally block. The async hooks turn their
 * CancellationTokenSource argument into a token and hand off to private async helpers, so the step
 * spans the whole awaited operation.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Emit;
using CaldeDor.Trace.Sections;
using CaldeDor.Trace.Utils;

namespace CaldeDor.Trace.Sections
{
    /// <summary>
    /// Holds no state. In each InterceptMethod attribute, the first entry of TargetSignatureTypes
    /// matches the hooked method's return type and the later entries match its parameters; for
    /// example, { DbDataReader, CommandBehavior } pairs with ExecuteReader(CommandBehavior).
    /// </summary>
    public static class DbCommandSection
    {
        /// <summary>
        /// No TargetMethod is set and the hook's name matches the DbCommand method. The overload
        /// hook below names ExecuteReader explicitly because its own name differs.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data", "System.Data.Common" },
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] { "System.Data.Common.DbDataReader" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteReader(object command, int opCode, int mdToken, long moduleVersionPtr)
        {
            // The instance arrives untyped; with `as`, any object that is not a DbCommand becomes
            // null, and that null is what gets passed on as the delegate's instance argument.
            var dbCommand = command as DbCommand;
            Func<DbCommand, DbDataReader> invokeTarget;
            try
            {
                // The delegate's first parameter is the instance, so invoking it runs the original
                // instance method. The name filters list the declaring type and then any parameter
                // types.
                invokeTarget = MethodBuilder<Func<DbCommand, DbDataReader>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(ExecuteReader))
                    .WithConcreteType(typeof(DbCommand))
                    .WithNamespaceAndNameFilters("System.Data.Common.DbCommand")
                    .Build();
            }
            catch (Exception e)
            {
                // The message includes the runtime type's assembly-qualified name, so a log reader
                // can tell which provider's command the lookup failed for.
                CaldeDorLogs.Debug(string.Format("InjectManager failed to build method (moduleVersionPtr: {0}, mdToken: {1}, opCode: {2}, target: {3}, method: {4}, type: {5})", moduleVersionPtr, mdToken, opCode, nameof(DbCommand), nameof(ExecuteReader), command.GetType().AssemblyQualifiedName), e);
                // A bare throw keeps the original stack trace, and the application's call fails
                // instead of running untraced.
                throw;
            }

            // The delegate is built before this check, so a build failure throws even when tracing
            // is off.
            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                return invokeTarget(dbCommand);
            }
            
            // The step is created from the command before execution, and the returned step is the
            // one that is later ended.
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(dbCommand));
            try
            {
                return invokeTarget(dbCommand);
            }
            catch (Exception e)
            {
                // The exception is recorded on the step and then rethrown unchanged, so the caller
                // sees the same failure it would have seen without the hook.
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                // Runs on both success and failure, so every step started above is ended exactly
                // once.
                Tracer.Instance.EndSection(step);
            }
        }
        
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data", "System.Data.Common" },
            TargetMethod = "ExecuteReader",
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] { "System.Data.Common.DbDataReader", "System.Data.CommandBehavior" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteReaderWithBehavior(object command, int behavior, int opCode, int mdToken, long moduleVersionPtr)
        {
            var dbCommand = command as DbCommand;
            // The behaviour flags arrive as a raw int; for example, 0 becomes
            // CommandBehavior.Default.
            var commandBehavior = (CommandBehavior)behavior;

            Func<DbCommand, CommandBehavior, DbDataReader> invokeTarget;
            try
            {
                // Start is given "ExecuteReader" and not this hook's own name, and WithParameters
                // supplies the behaviour so the overload that takes a CommandBehavior is chosen.
                invokeTarget = MethodBuilder<Func<DbCommand, CommandBehavior, DbDataReader>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(ExecuteReader))
                    .WithConcreteType(typeof(DbCommand))
                    .WithParameters(commandBehavior)
                    .WithNamespaceAndNameFilters("System.Data.Common.DbCommand", "System.Data.CommandBehavior")
                    .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("InjectManager failed to build method (moduleVersionPtr: {0}, mdToken: {1}, opCode: {2}, target: {3}, method: {4}, type: {5})", moduleVersionPtr, mdToken, opCode, nameof(DbCommand), nameof(ExecuteReader), command.GetType().AssemblyQualifiedName), e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                return invokeTarget(dbCommand, commandBehavior);
            }
                
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(dbCommand));
            try
            {
                return invokeTarget(dbCommand, commandBehavior);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// This is the only hook whose version range runs from 4 to 5; every other hook targets 4
        /// only.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data", "System.Data.Common" },
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] { "System.Threading.Tasks.Task`1<System.Data.Common.DbDataReader>", "System.Data.CommandBehavior", "System.Threading.CancellationToken" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "5")]
        public static object ExecuteReaderAsync(object command, int behavior, object cancellationTokenSource, int opCode, int mdToken, long moduleVersionPtr)
        {
            // A null or non-CancellationTokenSource argument leaves cts null, so the token falls
            // back to CancellationToken.None and the call cannot be cancelled.
            var cts = cancellationTokenSource as CancellationTokenSource;
            var cancellationToken = cts?.Token ?? CancellationToken.None;

            // The Task is returned boxed as object as soon as it is created; the query and its
            // tracing continue inside the helper.
            return ExecuteReaderAsyncInternal(
                command as DbCommand,
                (CommandBehavior)behavior,
                cancellationToken,
                opCode,
                mdToken,
                moduleVersionPtr);
        }

        /// <summary>
        /// Because this method is async, an exception thrown while building the delegate faults the
        /// returned task and does not throw from ExecuteReaderAsync itself.
        /// </summary>
        private static async Task<DbDataReader> ExecuteReaderAsyncInternal(
            DbCommand command,
            CommandBehavior behavior,
            CancellationToken cancellationToken,
            int opCode,
            int mdToken,
            long moduleVersionPtr)
        {
            Func<DbCommand, CommandBehavior, CancellationToken, Task<DbDataReader>> invokeTargetAsync;
            try
            {
                // nameof(DbCommand.ExecuteReaderAsync) yields "ExecuteReaderAsync", the name
                // MethodBuilder looks up. The behaviour and token are passed so the three-argument
                // overload is matched.
                invokeTargetAsync = MethodBuilder<
                        Func<DbCommand, CommandBehavior, CancellationToken, Task<DbDataReader>>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(DbCommand.ExecuteReaderAsync))
                    .WithConcreteType(typeof(DbCommand))
                    .WithParameters(behavior, cancellationToken)
                    .WithNamespaceAndNameFilters(
                        "System.Data.Common.DbCommand",
                        "System.Data.CommandBehavior",
                        "System.Threading.CancellationToken")
                    .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("InjectManager failed to build method (moduleVersionPtr: {0}, mdToken: {1}, opCode: {2}, target: {3}, method: {4}, type: {5})", moduleVersionPtr, mdToken, opCode, nameof(DbCommand), nameof(ExecuteReader), command.GetType().AssemblyQualifiedName), e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                // With ConfigureAwait(false), the continuation does not return to a captured
                // synchronization context; the awaited result is passed through as the task's
                // result.
                return await invokeTargetAsync(command, behavior, cancellationToken).ConfigureAwait(false);
            }

            // The step starts before the call and is ended in the finally block after the await.
            // Its span therefore covers the whole asynchronous execution, not just the creation of
            // the task.
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return await invokeTargetAsync(command, behavior, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Faults from the awaited task are recorded here, including the cancellation
                // exception when the token fires.
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Unlike the other synchronous hooks, this one returns int and not object, matching the
        /// System.Int32 entry in its signature.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common"},
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] {"System.Int32"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int ExecuteNonQuery(object command, int opCode, int mdToken, long moduleVersionPtr)
        {
            var dbCommand = command as DbCommand;
            
            Func<DbCommand, int> invokeTarget;
            try
            {
                invokeTarget = MethodBuilder<Func<DbCommand, int>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(ExecuteNonQuery))
                    .WithConcreteType(typeof(DbCommand))
                    .WithNamespaceAndNameFilters("System.Data.Common.DbCommand")
                    .Build();
            }
            catch (Exception e)
            {
                // This message carries only the exception, without the token, opcode and type
                // details that the reader hooks log.
                CaldeDorLogs.Debug("Loading ExecuteNonQuery failed", e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                // When tracing is off, the affected-row count from the original call is returned
                // unchanged.
                return invokeTarget(dbCommand);
            }
            
            // The untyped command object is passed to CreateDbStep here, while the earlier hooks
            // pass the cast DbCommand.
            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return invokeTarget(dbCommand);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// The single return-type entry Task&lt;Int32&gt; plus CancellationToken selects the
        /// ExecuteNonQueryAsync overload that takes a token.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data", "System.Data.Common" },
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] { "System.Threading.Tasks.Task`1<System.Int32>", "System.Threading.CancellationToken" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteNonQueryAsync(object command, object cancellationTokenSource, int opCode, int mdToken, long moduleVersionPtr)
        {
            var cts = cancellationTokenSource as CancellationTokenSource;
            var cancellationToken = cts?.Token ?? CancellationToken.None;

            // The returned Task<int> is boxed as object. As with the reader hook, a missing source
            // results in CancellationToken.None.
            return ExecuteNonQueryAsyncInternal(
                command as DbCommand,
                cancellationToken,
                opCode,
                mdToken,
                moduleVersionPtr);
        }

        /// <summary>
        /// This mirrors the reader helper: a build failure faults the task, and the step stays open
        /// until the awaited call finishes.
        /// </summary>
        private static async Task<int> ExecuteNonQueryAsyncInternal(
            DbCommand command,
            CancellationToken cancellationToken,
            int opCode,
            int mdToken,
            long moduleVersionPtr)
        {
            Func<DbCommand, CancellationToken, Task<int>> invokeTargetAsync;
            try
            {
                // The token is the only extra parameter, so the filters name the declaring type
                // and CancellationToken.
                invokeTargetAsync = MethodBuilder<Func<DbCommand, CancellationToken, Task<int>>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(DbCommand.ExecuteNonQueryAsync))
                    .WithConcreteType(typeof(DbCommand))
                    .WithParameters(cancellationToken)
                    .WithNamespaceAndNameFilters("System.Data.Common.DbCommand", "System.Threading.CancellationToken")
                    .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Loading ExecuteNonQueryAsync failed", e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                return await invokeTargetAsync(command, cancellationToken).ConfigureAwait(false);
            }

            // The step is created from the typed command, and it is ended in the finally block
            // even when the task faults or is cancelled.
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return await invokeTargetAsync(command, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Matches the parameterless ExecuteScalar, whose return type is System.Object.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common"},
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] {"System.Object"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteScalar(object command, int opCode, int mdToken, long moduleVersionPtr)
        {
            var dbCommand = command as DbCommand;

            Func<DbCommand, object> invokeTarget;
            try
            {
                // The filter list here holds only the namespace, with no type name and no
                // parameter types, unlike the other hooks.
                invokeTarget = MethodBuilder<Func<DbCommand, object>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(ExecuteScalar))
                    .WithConcreteType(typeof(DbCommand))
                    .WithNamespaceAndNameFilters("System.Data.Common")
                    .Build();
            }
            catch (Exception e)
            {
                // Failures are written to two logs here, the debug log and CaldeDorLogs.
                DebugLogs.Instance.Log($"[InjectManager] Loading ExecuteScalar method Failed {e}");
                CaldeDorLogs.Debug("Loading ExecuteScalar failed", e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                // The scalar value, which may be null, is returned as the original call produced
                // it.
                return invokeTarget(dbCommand);
            }
            
            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return invokeTarget(dbCommand);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data", "System.Data.Common" },
            TargetType = "System.Data.Common.DbCommand",
            TargetSignatureTypes = new[] { "System.Threading.Tasks.Task`1<System.Object>", "System.Threading.CancellationToken" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteScalarAsync(object command, object cancellationTokenSource, int opCode, int mdToken, long moduleVersionPtr)
        {
            var cts = cancellationTokenSource as CancellationTokenSource;
            var cancellationToken = cts?.Token ?? CancellationToken.None;

            // The returned Task<object> is itself boxed as object for the interceptor.
            return ExecuteScalarAsyncInternal(
                command as DbCommand,
                cancellationToken,
                opCode,
                mdToken,
                moduleVersionPtr);
        }

        /// <summary>
        /// This has the same shape as the other async helpers: the build, the settings check and
        /// the traced await all complete the returned task, not the calling hook.
        /// </summary>
        private static async Task<object> ExecuteScalarAsyncInternal(
            DbCommand command,
            CancellationToken cancellationToken,
            int opCode,
            int mdToken,
            long moduleVersionPtr)
        {
            Func<DbCommand, CancellationToken, Task<object>> invokeTargetAsync;
            try
            {
                // nameof(ExecuteScalarAsync) is this hook's own name, which matches the DbCommand
                // method name, so the lookup uses "ExecuteScalarAsync".
                invokeTargetAsync = MethodBuilder<Func<DbCommand, CancellationToken, Task<object>>>
                    .Start(moduleVersionPtr, mdToken, opCode, nameof(ExecuteScalarAsync))
                    .WithConcreteType(typeof(DbCommand))
                    .WithParameters(cancellationToken)
                    .WithNamespaceAndNameFilters("System.Data.Common.DbCommand", "System.Threading.CancellationToken")
                    .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug("Loading ExecuteScalarAsync failed", e);
                throw;
            }

            if (!Settings.Instance.IsSectionEnabled("DB_CALL"))
            {
                return await invokeTargetAsync(command, cancellationToken).ConfigureAwait(false);
            }

            // The step is opened only after the delegate has built successfully, so a failed
            // lookup never leaves a step unended.
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return await invokeTargetAsync(command, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }
    }
}
