/*
 * Intercepts the IDbCommand methods ExecuteReader (with and without a CommandBehavior),
 * ExecuteNonQuery and ExecuteScalar. Each interceptor first builds a delegate to the original
 * method from the call site's module pointer, metadata token and opcode, logging and rethrowing if
 * that fails. All four then check the same "ExecuteReader" section setting: when it is disabled
 * they call the original directly, otherwise they wrap the call in a database step built from the
 * command, attach any exception to it and end it in a finally block.
 */
using System;
using System.Data;
using CaldeDor.Trace.Emit;

namespace CaldeDor.Trace.Sections
{
    public static class IDbCommandSection
    {
        /// <summary>
        /// Matches an IDbCommand method returning IDataReader with no parameters in any of the
        /// three listed assemblies, at version 4 only.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common", "netstandard"},
            TargetType = "System.Data.IDbCommand",
            TargetSignatureTypes = new[] {"System.Data.IDataReader"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteReader(object command, int opCode, int mdToken, long moduleVersionPtr)
        {
            Func<IDbCommand, IDataReader> executeReader;
            try
            {
                // The delegate takes the command as IDbCommand, and the empty filter string is
                // what this overload passes to the builder.
                executeReader =
                    MethodBuilder<Func<IDbCommand, IDataReader>>
                        .Start(moduleVersionPtr, mdToken, opCode, "ExecuteReader")
                        .WithConcreteType(typeof(IDbCommand))
                        .WithNamespaceAndNameFilters("")
                        .Build();
            }
            catch (Exception e)
            {
                // Builder failures are logged with the call site and the command's runtime type,
                // then rethrown so the intercepted call fails.
                CaldeDorLogs.Debug(
                    $"CallSite fail.ModuleVersionPtr:[{moduleVersionPtr}] mdToken: [{mdToken}] OpCode: [{opCode}] TargetClass [{"IDbCommand"}] TargetMethod [{"ExecuteReader"}] TargetClass[{command.GetType().AssemblyQualifiedName}]",
                    e);
                throw;
            }

            // A command that is not an IDbCommand becomes null here and is passed to the delegate
            // as is.
            var dbCommand = command as IDbCommand;
            // When the "ExecuteReader" section is off, the original runs with no step and no
            // exception handling.
            if (!Configuration.Settings.Instance.IsSectionEnabled("ExecuteReader"))
            {
                return executeReader(dbCommand);
            }

            // The step is built from the raw command object, not the cast one.
            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                // The section ends as soon as the reader is returned, so the step times only the
                // ExecuteReader call, not reading its rows.
                return executeReader(dbCommand);
            }
            catch (Exception ex)
            {
                Tracer.Instance.SetException(step, ex);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }


        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common", "netstandard"},
            TargetMethod = "ExecuteReader",
            TargetType = "System.Data.IDbCommand",
            TargetSignatureTypes = new[] {"System.Data.IDataReader", "System.Data.CommandBehavior"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteReaderWithBehavior(object command, int behavior, int opCode, int mdToken,
            long moduleVersionPtr)
        {
            Func<IDbCommand, CommandBehavior, IDataReader> executeReader;
            // The int is cast to the flags enum, e.g. 33 becomes SingleResult | CloseConnection (1
            // + 32).
            var commandBehavior = (CommandBehavior) behavior;
            try
            {
                // The behavior is passed to the builder as the extra argument, and this overload
                // adds "ExecuteReader" to its filters.
                executeReader =
                    MethodBuilder<Func<IDbCommand, CommandBehavior, IDataReader>>
                        .Start(moduleVersionPtr, mdToken, opCode, "ExecuteReader")
                        .WithConcreteType(typeof(IDbCommand))
                        .WithParameters(commandBehavior)
                        .WithNamespaceAndNameFilters("", "ExecuteReader")
                        .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(
                    $"CallSite fail.ModuleVersionPtr:[{moduleVersionPtr}] mdToken: [{mdToken}] OpCode: [{opCode}] TargetClass [{"IDbCommand"}] TargetMethod [{"ExecuteReader"}] TargetClass[{command.GetType().AssemblyQualifiedName}]",
                    e);
                throw;
            }

            // The same as-cast rule applies, and the same behavior value is forwarded on both the
            // traced and untraced paths.
            var dbCommand = command as IDbCommand;
            if (!Configuration.Settings.Instance.IsSectionEnabled("ExecuteReader"))
            {
                return executeReader(dbCommand, commandBehavior);
            }

            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return executeReader(dbCommand, commandBehavior);
            }
            catch (Exception ex)
            {
                Tracer.Instance.SetException(step, ex);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Matches an IDbCommand method returning Int32 with no parameters.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common", "netstandard"},
            TargetType = "System.Data.IDbCommand",
            TargetSignatureTypes = new[] {"System.Int32"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int ExecuteNonQuery(object command, int opCode, int mdToken,
            long moduleVersionPtr)
        {
            Func<IDbCommand, int> executeNonQuery;
            try
            {
                executeNonQuery =
                    MethodBuilder<Func<IDbCommand, int>>
                        .Start(moduleVersionPtr, mdToken, opCode, "ExecuteNonQuery")
                        .WithConcreteType(typeof(IDbCommand))
                        .WithNamespaceAndNameFilters("")
                        .Build();
            }
            catch (Exception e)
            {
                // Unlike the reader interceptors, this log carries no call-site details.
                CaldeDorLogs.Debug($"CallSite fail.", e);
                throw;
            }

            var dbCommand = command as IDbCommand;
            // ExecuteNonQuery is switched on and off by the "ExecuteReader" setting key.
            if (!Configuration.Settings.Instance.IsSectionEnabled("ExecuteReader"))
            {
                return executeNonQuery(dbCommand);
            }

            // Same step lifecycle as the reader interceptors; the returned affected-row count is
            // not recorded on the step.
            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                return executeNonQuery(dbCommand);
            }
            catch (Exception ex)
            {
                Tracer.Instance.SetException(step, ex);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Matches an IDbCommand method returning Object with no parameters.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] {"System.Data", "System.Data.Common", "netstandard"},
            TargetType = "System.Data.IDbCommand",
            TargetSignatureTypes = new[] {"System.Object"},
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static object ExecuteScalar(object command, int opCode, int mdToken,
            long moduleVersionPtr)
        {
            Func<IDbCommand, object> executeScalar;
            try
            {
                // This builder uses "System.Object" as its filter, unlike the empty string of the
                // other parameterless interceptors.
                executeScalar =
                    MethodBuilder<Func<IDbCommand, object>>
                        .Start(moduleVersionPtr, mdToken, opCode, "ExecuteScalar")
                        .WithConcreteType(typeof(IDbCommand))
                        .WithNamespaceAndNameFilters("System.Object")
                        .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug($"CallSite fail.", e);
                throw;
            }

            var dbCommand = command as IDbCommand;
            // ExecuteScalar also follows the "ExecuteReader" setting key.
            if (!Configuration.Settings.Instance.IsSectionEnabled("ExecuteReader"))
            {
                return executeScalar(dbCommand);
            }

            var step = Tracer.Instance.StartSection(StepFactory.CreateDbStep(command));
            try
            {
                // The scalar result passes back to the caller untouched; only timing and any
                // exception go on the step.
                return executeScalar(dbCommand);
            }
            catch (Exception ex)
            {
                Tracer.Instance.SetException(step, ex);
                throw;
            }
            finally
            {
                Tracer.Instance.EndSection(step);
            }
        }
    }
}
