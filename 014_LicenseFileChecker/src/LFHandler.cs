/*
 * Reports the local license state and identifiers for this machine. A static constructor reads the
 * install directory from the local machine registry. Only when a License folder under that
 * directory holds at least one .lic file does it create the shared license files manager under the
 * none-customer id. GetLicenseInfo and GetLicenseStatus read through that manager and fall back to
 * Unlicensed when it was never created or when it throws. The host name and MAC address lookups
 * log any failure and return "Unknown" instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Enums;

namespace LicenseFileChecker
{
    public static class LFHandler
    {
        private static readonly log4net.ILog _logger;
        private static LicenseFilesManager _licenseFilesManager;

        /// <summary>
        /// Runs once before first use; the manager stays null when the install directory, the
        /// License folder or any .lic file is missing.
        /// </summary>
        static LFHandler()
        {
            _logger = log4net.LogManager.GetLogger(typeof(LFHandler));
            _licenseFilesManager = null;

            string installDir = GetRegistrySetting("InstallDir");

            if (installDir != null)
            {
                string licenseFilesDir = Path.Combine(installDir, "License");

                if (Directory.Exists(licenseFilesDir) && Directory.EnumerateFiles(licenseFilesDir, "*.lic").Any() && _licenseFilesManager == null)
                {
                    LicenseFilesManager.Create(licenseFilesDir, LicenseFilesManager.NoneCustomerId);
                    _licenseFilesManager = LicenseFilesManager.GetLMInstance(LicenseFilesManager.NoneCustomerId);
                }
            }
        }

        public static LicenseStatus GetLicenseStatus()
        {
            return GetLicenseInfo().Status;
        }

        /// <summary>
        /// When reload is true the license files are read again before the query; any error is
        /// logged and the Unlicensed default is returned instead.
        /// </summary>
        public static LicenseInfo GetLicenseInfo(bool reload = false)
        {
            LicenseInfo licenseInfo = new LicenseInfo
            {
                Status = LicenseStatus.Unlicensed
            };

            try
            {
                if (_licenseFilesManager != null)
                {
                    if (reload)
                    {
                        _licenseFilesManager.ReloadLicenseFiles();
                    }

                    licenseInfo = _licenseFilesManager.GetLicenseInfo();
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get license info", ex);
            }

            return licenseInfo;
        }

        public static string GetHostName()
        {
            string hostName = "Unknown";

            try
            {
                hostName = Environment.MachineName;
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get hostname", ex);
            }

            return hostName;
        }

        public static string GetMacAddress()
        {
            string macAddress = "Unknown";

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                if (interfaces == null || interfaces.Length < 1)
                {
                    _logger.Error("No network interfaces were found");
                    return macAddress;
                }

                // Each matching adapter overwrites the previous value, so the result comes from
                // the last non-tunnel, non-loopback adapter in enumeration order; if there is
                // none, the result stays "Unknown".
                foreach (NetworkInterface adapter in interfaces)
                {
                    if (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        macAddress = adapter.GetPhysicalAddress().ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to get Mac address", ex);
            }

            return macAddress;
        }

        /// <summary>
        /// Reads keyName under HKLM\SOFTWARE\BravaTia\BravaTia Server and returns null when the
        /// subkey or the value is absent.
        /// </summary>
        private static string GetRegistrySetting(string keyName)
        {
            string rootKey = @"SOFTWARE";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(rootKey, false))
            {
                string subKey = @"BravaTia\BravaTia Server";
                using (RegistryKey sk = rk.OpenSubKey(subKey))
                {
                    return sk?.GetValue(keyName)?.ToString();
                }
            }
        }
    }
}
