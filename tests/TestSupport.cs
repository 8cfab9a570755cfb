/*
 * Sets the process-wide options and temporary files that the AdbCsLayer tests share. A module
 * initializer writes the default options into the AdbOptions environment variable and registers
 * deletion of this run's temp files at process exit. Every temp file name carries a per-run
 * prefix, and the exit handler finds the files by that prefix.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Belnelia.Adb.AdbConfigOptions;
using BelneLia.Adb.CsLayer;
using BelneLia.Adb.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdbCsLayer.Tests
{
    /// <summary>
    /// The traces (and the synchronizer's and dsetdbg's test of the debug option) are worked out once per process,
    /// so they are set, with the debug log on, before any test runs; WithOptions sets the traces and its options
    /// for one action, then puts these back
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// Turns on growth tracing for TestArray, persistence tracing for the NPhase field, and the
        /// dsetdbg filter whose PropMatch line the summary file test looks for.
        /// </summary>
        public const string TraceOptions = "TraceArrayGrowth:name=TestArray;TracePersistVar:guid=" + Guids.NPhase + ";dsetdbg:propnum=10,dset=RESULTS,idcount=0";
        /// <summary>
        /// Eight hex digits of a new GUID, fixed for this process, so the exit cleanup matches only
        /// this run's files unless a prefix happens to clash.
        /// </summary>
        private static readonly string RunPrefix = "adbtest-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "-";
        /// <summary>
        /// Static initializers run in text order, so RunPrefix must stay above this line. Otherwise
        /// TempFile would see a null prefix, and this log would escape the cleanup.
        /// </summary>
        private static readonly string DefaultOptions = TraceOptions + ";debug:sync,file=" + TempFile(".log");

        [ModuleInitializer]
        internal static void SetTraceOptions()
        {
            // A module initializer runs before any test code in the assembly, so the variable is
            // in place before the options are first read.
            Environment.SetEnvironmentVariable(AdbOptions.VariableName, DefaultOptions);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
                Array.ForEach(Directory.GetFiles(Path.GetTempPath(), RunPrefix + "*"), File.Delete);
        }

        public static void WithOptions(string options, Action action)
        {
            // TraceOptions always come first, so the traces stay on next to the given options. The
            // finally block restores the defaults even when the action throws.
            Environment.SetEnvironmentVariable(AdbOptions.VariableName, TraceOptions + ";" + options);
            try
            {
                action();
            }
            finally
            {
                Environment.SetEnvironmentVariable(AdbOptions.VariableName, DefaultOptions);
            }
        }

        public static string TempFile(string extension = ".adb")
        {
            // A 32-digit GUID after the run prefix makes each name unique. The default .adb
            // extension is used for database files.
            return Path.Combine(Path.GetTempPath(), RunPrefix + Guid.NewGuid().ToString("N") + extension);
        }

        public static AdbTop NewDatabase()
        {
            return (AdbTop)new AdbManager().CreateDatabase(TempFile());
        }

        public static AdbTestStream NewStream(IAdbTop top, string classGuid = Guids.TestStream)
        {
            // The cast throws InvalidCastException if classGuid names a class whose records are
            // not AdbTestStream.
            return (AdbTestStream)top.CreateRecord(classGuid);
        }
    }

    /// <summary>
    /// GUID strings that tests pass where the API takes class, field or operation identifiers, such
    /// as TestStream to CreateRecord and StreamName to SetScalarValue.
    /// </summary>
    internal static class Guids
    {
        public const string TestStream = "C207F388-5BE1-4AA2-AD7C-357A0731FA7F";
        public const string TestStreamInherit = "05019012-6EA9-44BD-97FE-BF69232C3E87";
        public const string Temperature = "AF848D7D-586A-4438-9CF5-4F9DC2BDF7BE";
        public const string NPhase = "0998552D-31CF-4A22-80A5-D0F6A183B4C9";
        public const string FreeWater = "03EAD80E-6ABE-4C03-9E32-ECD1DDFF1B60";
        public const string StreamName = "E6BBA5E6-4CD2-432C-9366-9AC9574E9752";
        public const string TestArray = "333DCD8D-FC3A-406D-8F10-DEA8E75D7EA7";
        public const string TestStringArray = "557B78B2-D1D8-48BD-A576-63641513CEA5";
        public const string TestDoubleArray = "9DA2DC47-C351-4FBA-A825-B04F8491AAA9";
        public const string TestRefArray = "7C2C6DB8-4EA6-4198-B899-3B7D7B04946B";
        public const string Getter = "C76E255A-AB1F-435A-A8D6-A94A263CD438";
        public const string TestIOTemp = "DB0B17A3-4E13-4B5F-B4F2-B18B6BD0F59D";

        /// <summary>
        /// These are passed as operations: ArrayValueAt and ArrayAppend go into ExecutePath paths,
        /// and DeleteRecord goes to Execute.
        /// </summary>
        public const string ArrayLength = "9C5CDE8A-02AC-4CA7-8E30-7FF416471742";
        public const string ArrayValueAt = "26963576-2743-4DB7-8E48-1FD1949371B4";
        public const string ArrayValueAtLocation = "80563A90-3D33-4162-8855-8635B0DB8FD7";
        public const string ArrayInsertBefore = "4DF04B57-CA54-445D-8FE7-9F319C73E31C";
        public const string ArrayAppend = "3F9CB685-35D7-4328-B775-09BD12A7A1AE";
        public const string DeleteRecord = "29F5B8E6-0D25-438A-A737-25C677293C63";
    }
}
