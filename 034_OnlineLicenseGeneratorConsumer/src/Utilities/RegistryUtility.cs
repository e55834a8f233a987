/*
 * Reads one value from a fixed subkey under HKEY_LOCAL_MACHINE\SOFTWARE, opened read-only, and
 * returns it as text.
 */
using log4net;

using Microsoft.Win32;


namespace OnlineLicenseGeneratorConsumer.Utilities
{
    public static class RegistryUtility
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(RegistryUtility));


        public static string GetRegistrySetting(string keyName)
        {
            string keyPath = @"SOFTWARE";
            using (RegistryKey localKey = Registry.LocalMachine.OpenSubKey(keyPath, false))
            {
                string keyName2 = @"BravaTia\BravaTia Server";
                using (RegistryKey bravatiaKey = localKey.OpenSubKey(keyName2))
                {
                    // A missing subkey or value gives null through the null-conditional calls;
                    // ServerInfoUtility.UniqueId then falls back to a random Guid.
                    return bravatiaKey?.GetValue(keyName)?.ToString();
                }
            }
        }
    }
}
