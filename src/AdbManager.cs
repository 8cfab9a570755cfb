using Belnelia.Adb.AdbConfigOptions;
using System;
using System.Runtime.InteropServices;
using BelneLia.Adb.Interfaces;
using Microsoft.Win32;

namespace BelneLia.Adb.CsLayer
{
    /// <summary>
    /// A manager for Adb databases
    /// </summary>
    [ComVisible(true)]
    [Guid("6864483F-B4C1-4633-B223-887806A85624")]
    public class AdbManager : IAdbManager
    {
        /// <summary>
        /// Set only when the NoAds value under the current-user registry key reads as the string
        /// "1". Once set, both OpenDatabase and CreateDatabase return null.
        /// </summary>
        private bool bNoADSReg;

        /// <summary>
        /// Create a manager for database databases
        /// </summary>
        public AdbManager()
        {
            // A missing key makes adsreg null, and any registry exception is caught. Either way
            // access stays enabled.
            try
            {
                using (RegistryKey adsreg = Registry.CurrentUser.OpenSubKey(@"Software\BelneLia\Common Components\AspenDataShare\37.0"))
                {
                    var value = adsreg?.GetValue("NoAds")?.ToString();
                    if (value == "1")
                    {
                        bNoADSReg = true;
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Opens an existing database or creates a new one
        /// </summary>
        /// <param name="connectionString">connection string that identifies the database</param>
        /// <param name="createIfNecessary">ask for database creation if possible</param>
        /// <returns>Adb Top level interface or NULL if database access is disabled.</returns>

        public IAdbTop OpenDatabase(string connectionString, bool createIfNecessary)
        {
            IAdbTop result = null;

            // Access is off if either the NoAds option or the registry flag is set.
            if (!Belnelia.Adb.AdbConfigOptions.AdbOptions.HasOption("NoAds") && !bNoADSReg)
            {
                try
                {
                    // If opening throws and createIfNecessary is true, the exception filter lets
                    // the catch drop it and a create is tried instead. Otherwise the exception
                    // reaches the caller.
                    result = AdbTop.OpenCreate(connectionString, false, !createIfNecessary);
                }
                catch when (createIfNecessary)
                {
                    result = CreateDatabase(connectionString);
                }
            }
            return result;
        }

        /// <summary>
        /// Creates a new database
        /// </summary>
        /// <param name="connectionString">connection string that identifies the database</param>
        /// <returns>Adb Top level interface or NULL if database access is disabled.</returns>
        public IAdbTop CreateDatabase(string connectionString)
        {
            IAdbTop result = null;
            if (!Belnelia.Adb.AdbConfigOptions.AdbOptions.HasOption("NoAds") && !bNoADSReg)
            {
                result = AdbTop.OpenCreate(connectionString, true, false);
            }
            return result;
        }
    }
}
