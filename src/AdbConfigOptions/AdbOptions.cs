using System;
using System.Collections.Generic;
using System.IO;

namespace Belnelia.Adb.AdbConfigOptions
{
    /// <summary>
    /// The options set in the environment variable ADB_OPTIONS: options separated by ';',
    /// each a name, then optionally ':' and sub-options separated by ',', each a name or name=value.
    /// Example: ADB_OPTIONS="debug:sync,file=/tmp/adb.log;TraceArrayGrowth:name=TestArray"
    /// </summary>
    public static class AdbOptions
    {
        public const string VariableName = "ADB_OPTIONS";

        public static bool HasOption(string name)
        {
            return GetOption(name) != null;
        }

        /// <summary>
        /// The option of that name (case is ignored), or null when it is not set
        /// </summary>
        public static AdbOption GetOption(string name)
        {
            AdbOption ret = null;
            string options = Environment.GetEnvironmentVariable(VariableName);
            if (!string.IsNullOrWhiteSpace(options))
            {
                foreach (string option in options.Split(';'))
                {
                    string[] parts = option.Split(new char[] { ':' }, 2);
                    if (string.Equals(parts[0].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    {
                        ret = new AdbOption(parts.Length > 1 ? parts[1] : "");
                        break;
                    }
                }
            }
            return ret;
        }
    }

    public class AdbOption
    {
        private Dictionary<string, string> _subOptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public AdbOption(string subOptions)
        {
            foreach (string subOption in subOptions.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = subOption.Split(new char[] { '=' }, 2);
                _subOptions[parts[0].Trim()] = parts.Length > 1 ? parts[1].Trim() : "";
            }
        }

        /// <summary>
        /// The value of the sub-option, "" when it has none, null when it is not set
        /// </summary>
        public string SubOption(string name)
        {
            string ret;
            _subOptions.TryGetValue(name, out ret);
            return ret;
        }

        public bool HasSubOption(string name)
        {
            return _subOptions.ContainsKey(name);
        }
    }

    /// <summary>
    /// A test of the options, worked out once
    /// </summary>
    public abstract class ShouldBase
    {
        private bool? _should;

        public abstract bool Test();

        public bool Should
        {
            get
            {
                if (_should == null)
                {
                    _should = Test();
                }
                return _should.Value;
            }
        }
    }

    /// <summary>
    /// The debug log: written only while the option "debug" is set, to the file of its
    /// sub-option "file", else to a file in the temp folder named after PathToFile
    /// </summary>
    public static class DebugLog
    {
        private static object _lock = new object();

        public static string Role { get; set; }
        public static string PathToFile { get; set; }

        public static bool ShouldWrite
        {
            get { return AdbOptions.HasOption("debug"); }
        }

        public static void WriteDebug(string message)
        {
            AdbOption option = AdbOptions.GetOption("debug");
            if (option != null)
            {
                string file = option.SubOption("file");
                if (string.IsNullOrEmpty(file))
                {
                    file = Path.Combine(Path.GetTempPath(), (PathToFile ?? "Adb") + "Debug.log");
                }
                lock (_lock)
                {
                    File.AppendAllText(file, DateTime.Now.ToString("s") + " " + Role + " " + message + Environment.NewLine);
                }
            }
        }
    }
}
