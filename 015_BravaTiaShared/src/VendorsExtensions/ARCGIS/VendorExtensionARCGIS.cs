/*
 * Reads and changes the license level used by the ARCGIS vendor extension and reports its license
 * server list. The level can come from the ESRI_SOFTWARE_CLASS environment variable at user or
 * machine scope, or from the SOFTWARE_CLASS value under a License registry key. ReadLicenseLevel
 * checks those three places in that order and reports where the value came from. _esriLicenseKey
 * is opened by GetEsriLicenseRegistryKey in the constructor and opened again on demand if it was
 * not found; it serves reading the server, reading the level and writing the level.
 * ParseLicenseManagerInfo turns the server text into host and port entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using BravaTia.Shared.VO.ArcGis;
using BravaTia.Shared.Enums;
using log4net;
using BravaTia.Shared.VO;



namespace BravaTia.Shared.VendorsExtensions.ARCGIS
{
    public class VendorExtensionARCGIS : IVendorExtension
    {
        /// <summary>
        /// VendorExtensionManager caches this extension under this string.
        /// </summary>
        string IVendorExtension.Vendor { get { return "ARCGIS"; } }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(VendorExtensionARCGIS));

        /// <summary>
        /// SaveLevel accepts only these exact, case-sensitive strings.
        /// </summary>
        private List<string> _legalLevels = new List<string>{"Viewer", "Editor", "Professional"};
        /// <summary>
        /// Null when no License subkey was found; it is writable only if it was opened from an
        /// elevated process.
        /// </summary>
        private RegistryKey _esriLicenseKey;


        private const String ENV_ESRI_SOFTWARE_CLASS = "ESRI_SOFTWARE_CLASS";
        private const String REG_SOFTWARE_CLASS = "SOFTWARE_CLASS";
        private const String ENV_LICENSE_SERVER = "LICENSE_SERVER";

        #region public functions

        public VendorExtensionARCGIS()
        {
            //we first need to find the ESRI license registry key
            //that's where we'll find the ARCGIS license level
            GetEsriLicenseRegistryKey();

        }

        #endregion

        #region IVendorExtension members

        LicenseManagerInfo IVendorExtension.GetLicenseManagerInfo()
        {
            string host = "";
            
            try
            {
                if (_esriLicenseKey == null)
                {
                    GetEsriLicenseRegistryKey();
                }

                if (_esriLicenseKey != null)
                {
                    // If the LICENSE_SERVER value is missing, the call throws; the catch logs it
                    // and host stays empty.
                    host = _esriLicenseKey.GetValue(ENV_LICENSE_SERVER).ToString();
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error in GetLicenseManagerInfo ", e);
            }

            return new LicenseManagerInfo { Info = host };
        }

        /// <summary>
        /// Splits the comma-separated server list and parses each entry; for example
        /// "27000@srv1,srv2" gives srv1 with port 27000 and srv2 with no port. When splitting
        /// leaves no entries, as with an empty Info, the whole string is parsed as one host, so one
        /// LicenseManager with an empty Host is returned.
        /// </summary>
        private IList<VO.LicenseManager> ParseArcGisHosts(VO.LicenseManagerInfo serverInfo)
        {
            IList<LicenseManager> hosts = new List<LicenseManager>();

            string[] splittedLicenseServers = serverInfo.Info.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (splittedLicenseServers.Length > 0)
            {
                //each one might contain a port@host
                foreach (string host in splittedLicenseServers)
                {
                    LicenseManager licenseServer = ParseHost(host);
                    if (licenseServer != null)
                    {
                        hosts.Add(licenseServer);
                    }
                }
            }
            else
            {
                LicenseManager lm = ParseHost(serverInfo.Info);
                if (lm != null)
                {
                    hosts.Add(lm);
                }
            }

            return hosts;
        }

        /// <summary>
        /// In the "port@host" form, the text before the first '@' becomes Port and the text after
        /// it becomes Host; for example "27000@srv1" gives Port "27000" and Host "srv1". Without
        /// '@', the whole string is the host. A null host throws inside the try, so null is
        /// returned and the caller skips it.
        /// </summary>
        private LicenseManager ParseHost(string host)
        {
            LicenseManager lm = new LicenseManager();
            try
            {
                lm.Host = host;
                if (host.Contains("@"))
                {
                    lm.Host = host.Split(new char[] { '@' })[1];
                    try
                    {
                        lm.Port = host.Split(new char[] { '@' })[0];
                    }
                    catch (Exception e)
                    {
                        _logger.Error(String.Format("Could not parse port from {0}", host), e);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error parse host" + host, e);
                lm = null;
            }

            return lm;
        }

        IList<VO.LicenseManager> IVendorExtension.ParseLicenseManagerInfo(VO.LicenseManagerInfo serverInfo)
        {
            return ParseArcGisHosts(serverInfo);
        }


        #endregion



        /// <summary>
        /// Checks the user environment variable first, then the machine variable, then the
        /// registry; the first non-empty value wins, and LocationType records its source. If none
        /// is found, LocationType stays Registry and Level is null or empty.
        /// </summary>
        public ArcGisLevelInfo ReadLicenseLevel()
        {
            ArcGisLevelLocationType hl = ArcGisLevelLocationType.Registry;
            string level = "";

            try
            {
                _logger.DebugFormat("Trying to read environment variable: {0} from user level", ENV_ESRI_SOFTWARE_CLASS);
                level = Environment.GetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, EnvironmentVariableTarget.User);
                _logger.DebugFormat("Value is: [{0}]", level);

                if (String.IsNullOrEmpty(level))
                {
                    level = Environment.GetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, EnvironmentVariableTarget.Machine);
                    _logger.DebugFormat("Trying to read environment variable: {0} from machine level", ENV_ESRI_SOFTWARE_CLASS);
                    _logger.DebugFormat("Value is: [{0}]", level);

                    if (String.IsNullOrEmpty(level))
                    {
                        //we need to get the license info from the system's registry
                        if (_esriLicenseKey == null)
                        {
                            _logger.Debug("Checking registry");
                            GetEsriLicenseRegistryKey();
                        }
                        if (_esriLicenseKey != null)
                        {
                            // A missing SOFTWARE_CLASS value throws here and is logged by the
                            // catch; Level then keeps the machine variable's null or empty value.
                            level = _esriLicenseKey.GetValue(REG_SOFTWARE_CLASS).ToString();
                            hl = ArcGisLevelLocationType.Registry;
                        }

                    }
                    else
                    {
                        hl = ArcGisLevelLocationType.SystemEnvironmentVariable;
                    }
                }
                else
                {
                    hl = ArcGisLevelLocationType.UserEnvironmentVariable;
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed reading license level ", e);
            }

            return new ArcGisLevelInfo
                {
                    Level = level,
                    LocationType = hl
                };
        }

        private void GetEsriLicenseRegistryKey()
        {            
            // IntPtr.Size is 8 in a 64-bit process, so there the key is looked up under the
            // Wow6432Node branch.
            string softwareKey = IntPtr.Size == 8 ? @"Software\Wow6432Node\ESRI" : @"Software\ESRI";
            _logger.DebugFormat("Looking for ESRI license key under: {0}", softwareKey);
            // OpenSubKey returns null for a missing key; the using disposes only this parent key,
            // while the License subkey opened from it stays in _esriLicenseKey.
            using (RegistryKey esriKey = Registry.LocalMachine.OpenSubKey(softwareKey))
            {
                if (esriKey != null)
                {
                    String[] subKeys = esriKey.GetSubKeyNames();
                    if (subKeys != null && subKeys.Length > 0)
                    {
                        // Exactly one subkey name starting with "License" is expected: none leaves
                        // _esriLicenseKey null, and more than one makes SingleOrDefault throw.
                        var licKeyName = subKeys.Where(k => k.StartsWith("License")).SingleOrDefault();
                        if (licKeyName != null)
                        {
                            // Write access is requested only when elevated; SaveLevel writes
                            // through this key only in its elevated Registry case.
                            bool openForWrite = Tools.IsElevated();

                            _logger.DebugFormat("Found License key: {0}. Openning with write access: {1}", licKeyName, openForWrite);
                            _esriLicenseKey = esriKey.OpenSubKey(licKeyName, openForWrite);                           
                        }
                        else
                        {
                            _logger.DebugFormat("Can't find any License sub key under {0}", softwareKey);
                        }
                    }
                    else
                    {
                        _logger.DebugFormat("can't find any key under {0}", softwareKey);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a level outside _legalLevels, or for the Registry and machine targets
        /// when the process is not elevated.
        /// </summary>
        public bool SetLicenseLevel(ArcGisLevelInfo newLevelInfo)
        {
            bool succ = SaveLevel(newLevelInfo);

            return succ;
        }

        private bool SaveLevel(ArcGisLevelInfo newLevelInfo)
        {
            bool success = false;
            if (_legalLevels.Contains(newLevelInfo.Level))
            {
                bool elevated = Tools.IsElevated();

                _logger.DebugFormat("About to set ArcGis level:{0} to {1} ", newLevelInfo.Level, newLevelInfo.LocationType.ToString());

                // Each target also clears the scopes that ReadLicenseLevel checks before it:
                // Registry deletes both variables and the machine target deletes the user
                // variable. SetEnvironmentVariable deletes a variable when given null or an empty
                // string, so the new value is the first one found.
                switch (newLevelInfo.LocationType)
                {
                    case ArcGisLevelLocationType.Registry:
                        if (elevated)
                        {
                            Environment.SetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, "", EnvironmentVariableTarget.User);
                            Environment.SetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, "", EnvironmentVariableTarget.Machine);
                            if (_esriLicenseKey != null)
                            {
                                _esriLicenseKey.SetValue(REG_SOFTWARE_CLASS, newLevelInfo.Level);
                            }
                            success = true;
                        }

                        break;
                    case ArcGisLevelLocationType.SystemEnvironmentVariable:
                        if (elevated)
                        {
                            Environment.SetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, null, EnvironmentVariableTarget.User);
                            Environment.SetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, newLevelInfo.Level, EnvironmentVariableTarget.Machine);
                            success = true;
                        }

                        break;
                    case ArcGisLevelLocationType.UserEnvironmentVariable:
                        // The user scope needs no elevation, and ReadLicenseLevel checks it first,
                        // so this value takes precedence without clearing the other scopes.
                        Environment.SetEnvironmentVariable(ENV_ESRI_SOFTWARE_CLASS, newLevelInfo.Level, EnvironmentVariableTarget.User);
                        success = true;
                        break;
                }
            }
            else
            {
                _logger.ErrorFormat("Try to set illegal ArcGis level:{0}", newLevelInfo.Level);
            }

            return success;
        }        
    }
}
