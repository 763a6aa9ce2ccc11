/*
 * Wraps four `DataAdapter.Fill` overloads from System.Data so that each call can be recorded as a
 * traced section. Each wrapper follows the same path. It rejects a null adapter, then builds a
 * typed delegate named `original` from the module version pointer, metadata token and op code. It
 * casts the untyped arguments and checks whether the data adapter section is enabled in
 * `Settings`. When the section is enabled, it opens a `Step` on the shared `Tracer`, calls the
 * delegate, records any exception and always closes the step.
 */
using System;
using System.Data;
using System.Data.Common;
using CaldeDor.Trace.Configuration;
using CaldeDor.Trace.Emit;

namespace CaldeDor.Trace.Sections
{
    /// <summary>
    /// Holds no fields, so the overloads share no state beyond the `Settings` and `Tracer`
    /// singletons.
    /// </summary>
    public static class DataAdapterSection
    {
        /// <summary>
        /// Matches only the `DataAdapter` overload taking (Int32, DataSet) in System.Data version
        /// 4, with both the minimum and the maximum set to "4"; other versions are not matched by
        /// this attribute.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data" },
            TargetType = "System.Data.Common.DataAdapter",
            TargetSignatureTypes = new[] { "System.Int32", "System.Data.DataSet" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int Fill(object dataAdapter, object dataSet, int opCode, int mdToken, long moduleVersionPtr)
        {
            // Fails before any delegate is built or any step is opened, so a null adapter never
            // produces an unclosed section.
            if (dataAdapter == null)
                throw new ArgumentNullException("dataAdapter");

            Func<DataAdapter, DataSet, int> original;

            try
            {
                // The filter list starts with the return type "System.Int32" and is followed by
                // the parameter types. `WithParameters` receives only the non-adapter arguments,
                // so here there is one parameter and two filter entries.
                original = MethodBuilder<Func<DataAdapter, DataSet, int>>.Start(moduleVersionPtr, mdToken, opCode, "Fill")
                                        .WithConcreteType(typeof(DataAdapter))
                                        .WithParameters(dataSet)
                                        .WithNamespaceAndNameFilters("System.Int32", "System.Data.DataSet")
                                        .Build();
            }
            catch (Exception e)
            {
                // Build failures are logged at debug level with the full exception and then
                // rethrown unchanged, so the caller sees the failure and no trace step is created.
                CaldeDorLogs.Debug(string.Format("CaldeDor.Trace.Sections.DataAdapterSection.Fill:{0}", e));
                throw;
            }

            // The `as` casts turn an argument of an unexpected type into null rather than
            // throwing, and that null is passed on to `original`.
            var dataAdapter2 = dataAdapter as DataAdapter;
            var dataSet2 = dataSet as DataSet;

            // The setting is read on every call, after the delegate has been built, so disabling
            // the section skips the tracing but still pays the cost of building the delegate.
            if (!Settings.Instance.IsSectionEnabled(ConfigurationKeys.Trace.Section.DATA_ADAPTER))
                return original(dataAdapter2, dataSet2);

            // The step is described from the uncast `dataAdapter` object, not from `dataAdapter2`.
            Step step = Tracer.Instance.StartSection(StepFactory.CreateDataAdapterStep(dataAdapter));
            try
            {
                return original(dataAdapter2, dataSet2);
            }
            catch (Exception e)
            {
                // The exception is attached to the open step before the bare `throw;`, which keeps
                // the original stack trace for the caller.
                Tracer.Instance.SetException(step, e);

                throw;
            }
            finally
            {
                // Runs on both the return and the throw paths, so every step opened by
                // `StartSection` is ended exactly once.
                Tracer.Instance.EndSection(step);
            }
        }

        /// <summary>
        /// Targets the (DataTable, IDataReader) overload under the same version rule and follows
        /// the same build, cast and trace sequence as the (Int32, DataSet) wrapper.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data" },
            TargetType = "System.Data.Common.DataAdapter",
            TargetSignatureTypes = new[] { "System.Data.DataTable", "System.Data.IDataReader" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int Fill(object dataAdapter, object dataTable, object dataReader, int opCode, int mdToken, long moduleVersionPtr)
        {
            if (dataAdapter == null)
                throw new ArgumentNullException("dataAdapter");

            Func<DataAdapter, DataTable, IDataReader, int> original;

            try
            {
                // Three filter entries (return Int32, DataTable, IDataReader) correspond to the
                // two arguments passed to `WithParameters`.
                original = MethodBuilder<Func<DataAdapter, DataTable, IDataReader, int>>.Start(moduleVersionPtr, mdToken, opCode, "Fill")
                                        .WithConcreteType(typeof(DataAdapter))
                                        .WithParameters(dataTable, dataReader)
                                        .WithNamespaceAndNameFilters("System.Int32", "System.Data.DataTable", "System.Data.IDataReader")
                                        .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("CaldeDor.Trace.Sections.DataAdapterSection.Fill:{0}", e));
                throw;
            }

            var dataAdapter2 = dataAdapter as DataAdapter;
            var dataTable2 = dataTable as DataTable;
            // `IDataReader` is an interface, so any reader implementation passes this cast; any
            // other object becomes null.
            var dataReader2 = dataReader as IDataReader;

            if (!Settings.Instance.IsSectionEnabled(ConfigurationKeys.Trace.Section.DATA_ADAPTER))
                return original(dataAdapter2, dataTable2, dataReader2);

            Step step = Tracer.Instance.StartSection(StepFactory.CreateDataAdapterStep(dataAdapter));
            try
            {
                return original(dataAdapter2, dataTable2, dataReader2);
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
        /// Targets the paged overload taking a `DataTable` array, a reader, a start record and a
        /// maximum record count.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data" },
            TargetType = "System.Data.Common.DataAdapter",
            TargetSignatureTypes = new[] { "System.Data.DataTable[]", "System.Data.IDataReader", "System.Int32", "System.Int32" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int Fill(object dataAdapter, object dataTables, object dataReader, int startRecord, int maxRecords, int opCode, int mdToken, long moduleVersionPtr)
        {
            if (dataAdapter == null)
                throw new ArgumentNullException("dataAdapter");

            Func<DataAdapter, DataTable[], IDataReader, int, int, int> original;

            try
            {
                // `startRecord` and `maxRecords` are already ints, so they are passed to both the
                // builder and the delegate without any cast or range check.
                original = MethodBuilder<Func<DataAdapter, DataTable[], IDataReader, int, int, int>>.Start(moduleVersionPtr, mdToken, opCode, "Fill")
                                        .WithConcreteType(typeof(DataAdapter))
                                        .WithParameters(dataTables, dataReader, startRecord, maxRecords)
                                        .WithNamespaceAndNameFilters("System.Int32", "System.Data.DataTable[]", "System.Data.IDataReader", "System.Int32", "System.Int32")
                                        .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("CaldeDor.Trace.Sections.DataAdapterSection.Fill:{0}", e));
                throw;
            }

            var dataAdapter2 = dataAdapter as DataAdapter;
            // The cast requires an actual `DataTable[]`; any other object becomes null.
            var dataTables2  = dataTables as DataTable[];
            var dataReader2  = dataReader as IDataReader;

            if (!Settings.Instance.IsSectionEnabled(ConfigurationKeys.Trace.Section.DATA_ADAPTER))
                return original(dataAdapter2, dataTables2, dataReader2, startRecord, maxRecords);

            Step step = Tracer.Instance.StartSection(StepFactory.CreateDataAdapterStep(dataAdapter));
            try
            {
                return original(dataAdapter2, dataTables2, dataReader2, startRecord, maxRecords);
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
        /// Targets the overload taking a `DataSet`, a source table name, a reader and paging
        /// values. It has the most parameters of the four, with six filter entries counting the
        /// return type.
        /// </summary>
        [InterceptMethod(
            TargetAssemblies = new[] { "System.Data" },
            TargetType = "System.Data.Common.DataAdapter",
            TargetSignatureTypes = new[] { "System.Data.DataSet", "System.String", "System.Data.IDataReader", "System.Int32", "System.Int32" },
            TargetMinimumVersion = "4",
            TargetMaximumVersion = "4")]
        public static int Fill(object dataAdapter, object dataSet, string srcTable, object dataReader, int startRecord, int maxRecords, int opCode, int mdToken, long moduleVersionPtr)
        {
            if (dataAdapter == null)
                throw new ArgumentNullException("dataAdapter");

            Func<DataAdapter, DataSet, string, IDataReader, int, int, int> original;

            try
            {
                // `srcTable` is already typed as `string`, so it goes to the builder and the
                // delegate as received, including when it is null.
                original = MethodBuilder<Func<DataAdapter, DataSet, string, IDataReader, int, int, int>>.Start(moduleVersionPtr, mdToken, opCode, "Fill")
                                        .WithConcreteType(typeof(DataAdapter))
                                        .WithParameters(dataSet, srcTable, dataReader, startRecord, maxRecords)
                                        .WithNamespaceAndNameFilters("System.Int32", "System.Data.DataSet", "System.String", "System.Data.IDataReader", "System.Int32", "System.Int32")
                                        .Build();
            }
            catch (Exception e)
            {
                CaldeDorLogs.Debug(string.Format("CaldeDor.Trace.Sections.DataAdapterSection.Fill:{0}", e));
                throw;
            }

            var dataAdapter2 = dataAdapter as DataAdapter;
            var dataSet2     = dataSet as DataSet;
            var dataReader2  = dataReader as IDataReader;

            // When the section is disabled, the call passes straight through and its result or
            // exception reaches the caller untouched.
            if (!Settings.Instance.IsSectionEnabled(ConfigurationKeys.Trace.Section.DATA_ADAPTER))
                return original(dataAdapter2, dataSet2, srcTable, dataReader2, startRecord, maxRecords);

            Step step = Tracer.Instance.StartSection(StepFactory.CreateDataAdapterStep(dataAdapter));
            try
            {
                return original(dataAdapter2, dataSet2, srcTable, dataReader2, startRecord, maxRecords);
            }
            catch (Exception e)
            {
                Tracer.Instance.SetException(step, e);

                throw;
            }
            finally
            {
                // Ends the step even when `original` throws, matching the `StartSection` call
                // above.
                Tracer.Instance.EndSection(step);
            }
        }
    }
}
