/*
 * Static helpers that keep no state of their own apart from the logger. OSVersion builds a
 * readable Windows name from Environment.OSVersion, and falls back to the registry product name
 * for NT 6 versions above 6.1. IsLicenseFileVersionFit checks whether a dotted version from a
 * license file is at least the version of the running application.
 */
using log4net;
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;

namespace BravaTia.LicenseManager.Shared
{
    /// <summary>
    /// Some helpers
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Tools));

        /// <summary>
        /// Returns OS version information
        /// </summary>
        public static string OSVersion()
        {
            // Returned as it stands if anything throws, so a failure gives the text built so far,
            // possibly empty, rather than an exception.
            string osVersion = "";
            try
            {
                System.OperatingSystem osInfo = System.Environment.OSVersion;


                // Only the two Windows platform IDs are mapped; any other platform leaves the name
                // empty.
                switch (osInfo.Platform)
                {
                    case System.PlatformID.Win32Windows:
                        {
                            switch (osInfo.Version.Minor)
                            {

                                case 0:
                                    osVersion = "Windows 95";
                                    break;
                                case 10:
                                    if (osInfo.Version.Revision.ToString() == "2222A")
                                        osVersion = "Windows 98 Second Edition";
                                    else
                                        osVersion = "Windows 98";
                                    break;
                                case 90:
                                    osVersion = "Windows Me";
                                    break;
                            }
                            break;
                        }
                    case System.PlatformID.Win32NT:
                        {
                            switch (osInfo.Version.Major)
                            {
                                case 3:
                                    osVersion = "Windows NT 3.51";
                                    break;
                                case 4:
                                    osVersion = "Windows NT 4.0";
                                    break;
                                case 5:
                                    if (osInfo.Version.Minor == 0)
                                        osVersion = "Windows 2000";
                                    else if (osInfo.Version.Minor == 1)
                                        osVersion = "Windows XP";
                                    else if (osInfo.Version.Minor == 2)
                                        osVersion = "Windows Server 2003";
                                    break;
                                case 6:
                                    switch (osInfo.Version.Minor)
                                    {
                                        case 0: osVersion = "Windows Vista/Windows Server 2008 "; break;
                                        case 1: osVersion = "Window 7/Windows Server 2008 R2"; break;
                                        // Minor versions 2 and above are read from the registry
                                        // instead of taken from a fixed table.
                                        default: osVersion = ForWinLater8(); break;
                                    }
                                    break;
                                default:
                                    // Major versions outside 3 to 6 use the framework's own
                                    // version text.
                                    osVersion = osInfo.VersionString;
                                    break;
                            }
                            break;
                        }
                }

                // Appended with a separating space even when ServicePack is empty, which then
                // leaves a trailing space.
                osVersion += " " + osInfo.ServicePack;
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting OS version", ex);
            }

            return osVersion;

        }

        /// <summary>
        /// Gets windows version for win8 and later
        /// </summary>
        /// <returns></returns>
        private static string ForWinLater8()
        {
            // OpenSubKey returns null for a missing key; the exception that follows is caught and
            // logged by OSVersion.
            return (string)Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion").GetValue("ProductName");
        }

        public static bool IsLicenseFileVersionFit(string licFileVersion)
        {
            if (string.IsNullOrWhiteSpace(licFileVersion))
            {
                return false;
            }

            // Each dot-separated part must be an integer, and at most four parts fit the array
            // below; otherwise int.Parse or the copy loop throws.
            int[] licFileVersionArray = licFileVersion.Split('.').Select(x => int.Parse(x)).ToArray();
            int[] versionArray = Enumerable.Repeat(int.MaxValue, 4).ToArray();

            for (int i = 0; i < licFileVersionArray.Count(); i++)
            {
                versionArray[i] = licFileVersionArray[i];
            }

            Version licRequiredVersion = new Version(versionArray[0], versionArray[1], versionArray[2], versionArray[3]);
            // Uses the entry assembly's version or, when there is no entry assembly, the version
            // of the assembly that called this method.
            Version thisVersion = Assembly.GetEntryAssembly() != null
                ? Assembly.GetEntryAssembly().GetName().Version
                : Assembly.GetCallingAssembly().GetName().Version;

            return licRequiredVersion >= thisVersion;
        }
    }
}
