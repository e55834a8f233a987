/*
 * Reads a license, either from a file path or from text supplied for a customer, and sorts each
 * line into a server record, a feature record or a vendor-defined record. ReadLicenseFile drives
 * the loop and hands each line to readLine, which routes it to ProcessServerLine,
 * ProcessFeatureLine or ProcessVendorDefinedLine. The MAC taken from the server line is kept in a
 * field and passed to the parsers of later feature and vendor lines, so the server line has to
 * come before them. Outside SaaS mode, or for the none customer, the server line must match this
 * machine's name and one of its adapters' MACs, and a failed check stops reading.
 */
using log4net;
using BravaTia.LicenseManager.Domain;
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;

namespace BravaTia.LicenseManager
{
    /// <summary>
    /// Pairs a list of effective features with a list of vendor-defined records; the constructor
    /// keeps the given list references rather than copying them.
    /// </summary>
    public class FeatureVendorBravaTiaLic
    {
        private List<EffectiveLicenseFeature> _featuresList;
        private List<VendorDefined> _vendorList;
        public FeatureVendorBravaTiaLic(List<EffectiveLicenseFeature> features, List<VendorDefined> vendors)
        {
            _featuresList = features;
            _vendorList = vendors;
        }

        public List<EffectiveLicenseFeature> FeaturesList
        {
            get { return _featuresList; }
        }

        public List<VendorDefined> vendorList
        {
            get { return _vendorList; }
        }
    }

    /// <summary>
    /// Parses one license and collects its feature and vendor-defined records in lists. Those lists
    /// stay null until the first line of that kind parses.
    /// </summary>
    class LicenseFileHandler
    {
        private static readonly log4net.ILog _logger = LogManager.GetLogger(typeof(LicenseFileHandler));

        private string _customerName;

        /// <summary>
        /// Set from the SERVER or PORT_HOST line, even when the later machine-name or MAC check
        /// fails.
        /// </summary>
        private string _serverName;
        private string _macAddress;

        private List<LicenseFeature> _featuresList;
        private List<VendorDefined> _vendorDefinedList;

        public LicenseFileHandler(string licenseFilePath, string customerName)
        {
            LicenseFilePath = licenseFilePath;
            _customerName = customerName;
        }

        /// <summary>
        /// False until a vendor-defined line is seen, then reflects only the most recent such line.
        /// </summary>
        public bool IsLicenseFileVersionSupported { get; private set; }

        internal List<LicenseFeature> FeaturesList
        {
            get { return _featuresList; }
        }

        internal List<VendorDefined> VendorDefinedList
        {
            get { return _vendorDefinedList; }
        }

        internal string ServerName
        {
            get { return _serverName; }
        }

        internal string MACAddress
        {
            get { return _macAddress; }
        }

        internal string LicenseFilePath { get; private set; }

        internal string LicenseFileContent { get; private set; }

        /// <summary>
        /// Returns true only if a SERVER or PORT_HOST keyword is present and no server line fails
        /// its check. Features or vendor lines that fail to parse do not make the result false.
        /// Exceptions are logged and give false.
        /// </summary>
        internal bool ReadLicenseFile(string licenseFileData, bool encryptionValidate)
        {
            bool result = false;

            try
            {
                // For the none customer the argument is a file path. For any other customer it is
                // the license text itself, and LicenseFileContent is left unset.
                if (_customerName == LicenseFilesManager.NoneCustomerId)
                {
                    string licenseFiledataContent = File.ReadAllText(licenseFileData);
                    LicenseFileContent = licenseFiledataContent;
                    // This is a plain substring test on the whole text, so the keyword could match
                    // inside any line. The file is then reopened below to walk it line by line.
                    if (licenseFiledataContent.IndexOf(LicenseKeywords.SERVER.ToString()) >= 0
                            || licenseFiledataContent.IndexOf(LicenseKeywords.PORT_HOST.ToString()) >= 0)
                    {
                        using (StreamReader file = new StreamReader(licenseFileData))
                        {
                            string line = null;
                            while ((line = file.ReadLine()) != null)
                            {
                                // Reading stops at the first false, which only a failed server
                                // line can produce. The result therefore stays true if every line
                                // passes.
                                result = readLine(encryptionValidate, line);
                                if (!result)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("No " + LicenseKeywords.SERVER.ToString() + ", " + LicenseKeywords.PORT_HOST.ToString() + " keys found in license file");
                    }
                }
                else
                {
                    // Same scan as the file branch, but over the supplied string.
                    if (licenseFileData.IndexOf(LicenseKeywords.SERVER.ToString()) >= 0
                            || licenseFileData.IndexOf(LicenseKeywords.PORT_HOST.ToString()) >= 0)
                    {
                        using (var file = new StringReader(licenseFileData))
                        {
                            string line = null;
                            while ((line = file.ReadLine()) != null)
                            {
                                result = readLine(encryptionValidate, line);
                                if (!result)
                                    break;
                            }
                        }
                    }
                    else
                    {
                        _logger.Error("No " + LicenseKeywords.SERVER.ToString() + ", " + LicenseKeywords.PORT_HOST.ToString() + " keys found in license file");
                    }
                }
            }
            catch (Exception ex)
            {
                if (_customerName == LicenseFilesManager.NoneCustomerId)
                {
                    _logger.Error("Can not read license file located in: " + licenseFileData, ex);
                }
                else
                {
                    _logger.Error("Can not read license file of customer " + _customerName, ex);
                }
            }

            // Example: text with a SERVER line whose machine name differs from
            // Environment.MachineName returns false, and the lines after it are never processed.
            return result;
        }

        /// <summary>
        /// Returns false only when a server line is processed and fails. Other lines always give
        /// true, and blank lines are skipped silently.
        /// </summary>
        internal bool readLine(bool encryptionValidate, string line)
        {
            bool result = true;

            _logger.InfoFormat("Processing line: {0}", line);

            // A line counts as a server line if it contains SERVER or PORT_HOST in any case,
            // unless its trimmed text starts with FEATURE or VENDOR_DEFINED. That exception keeps
            // feature and vendor lines from being routed here.
            if ((line.Trim().ToUpper().IndexOf(LicenseKeywords.SERVER.ToString()) >= 0
                || line.Trim().ToUpper().IndexOf(LicenseKeywords.PORT_HOST.ToString()) >= 0)
                && !line.Trim().StartsWith(LicenseKeywords.FEATURE.ToString()) && !line.Trim().StartsWith(LicenseKeywords.VENDOR_DEFINED.ToString()))
            {
                // In SaaS mode for a real customer, the server line is skipped entirely and the
                // result stays true.
                if (!LicenseFilesManager.IsSAASMode
                    || _customerName == LicenseFilesManager.NoneCustomerId)
                    result = ProcessServerLine(line);
            }
            else if (line.Trim().IndexOf(LicenseKeywords.FEATURE.ToString()) >= 0)
            {
                // The MAC is only known if a server line came earlier. In SaaS mode for a real
                // customer, null is passed instead.
                string mac = _macAddress;
                if (LicenseFilesManager.IsSAASMode
                        && _customerName != LicenseFilesManager.NoneCustomerId)
                {
                    mac = null;
                }
                ProcessFeatureLine(line, mac, encryptionValidate);
            }
            else if (line.Trim().IndexOf(LicenseKeywords.VENDOR_DEFINED.ToString()) >= 0)
            {
                string mac = _macAddress;
                if (LicenseFilesManager.IsSAASMode
                        && _customerName != LicenseFilesManager.NoneCustomerId)
                {
                    mac = null;
                }
                ProcessVendorDefinedLine(line, mac, encryptionValidate);
            }
            else if (!string.IsNullOrEmpty(line) && line.Trim().IndexOf("VER ") < 0)
            {
                _logger.ErrorFormat("The following line has invalid data: {0}", line);
            }

            return result;
        }

        /// <summary>
        /// Expects exactly three whitespace-separated tokens, for example "SERVER host1
        /// 001122334455", giving server name host1 and MAC 001122334455.
        /// </summary>
        private bool ProcessServerLine(string line)
        {
            bool result = false;

            try
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries
                // collapses runs of spaces or tabs.
                string[] split = line.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);

                if (split == null
                        || (split.Length != 3)
                        || (split[0].Trim().ToUpper() != LicenseKeywords.SERVER.ToString() && split[0].Trim().ToUpper() != LicenseKeywords.PORT_HOST.ToString()))
                {
                    _logger.ErrorFormat("Server line is not in correct format: {0}", line);
                    return result;
                }

                string serverName = split[1].Trim();
                string macAddress = split[2].Trim();

                if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(macAddress))
                {
                    _logger.ErrorFormat("Could not process server line: {0}", line);
                    return result;
                }

                _serverName = serverName;
                _macAddress = macAddress;

                _logger.InfoFormat("Server name: {0}, MAC address: {1}", _serverName, _macAddress);

                if (LicenseFilesManager.IsSAASMode
                        && _customerName != LicenseFilesManager.NoneCustomerId)
                {
                    result = true;
                }
                else if (Environment.MachineName.ToUpper() != _serverName.ToUpper())
                {
                    _logger.Error(string.Format("Server name: {0} doesn't match machine name: {1}", _serverName, Environment.MachineName));
                    return result;
                }
                else
                    result = ProcessMACAddress(_macAddress);
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("ProcessServerLine error. line: {0}", line), ex);
            }

            return result;
        }

        /// <summary>
        /// A duplicate is detected by EncryptionKey, and the first record with a given key is kept.
        /// Parse failures and exceptions leave the list unchanged and are not reported to readLine.
        /// </summary>
        internal void ProcessFeatureLine(string line, string macAddress, bool encryptionValidate)
        {
            try
            {
                var record = new LMLicenseFeature();
                if (record.Parse(line, macAddress, encryptionValidate))
                {
                    if (_featuresList == null)
                        _featuresList = new List<LicenseFeature>();

                    if (_featuresList.Where(l => l.EncryptionKey == record.EncryptionKey).Count() > 0)
                    {
                        _logger.Debug(string.Format("Record with name '{0}' already exists", record.Name));
                        return;
                    }

                    _featuresList.Add(record);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("ProcessFeatureLine Error. line: {0}", line), ex);
            }
        }

        /// <summary>
        /// Keeps only parsed vendor records, deduplicated by EncryptionKey like features, and
        /// updates IsLicenseFileVersionSupported on every line.
        /// </summary>
        private void ProcessVendorDefinedLine(string line, string macAddress, bool encryptionValidate)
        {
            try
            {
                var record = new LMVendorDefined();
                if (record.Parse(line, macAddress, encryptionValidate))
                {
                    IsLicenseFileVersionSupported = true;
                    if (_vendorDefinedList == null)
                        _vendorDefinedList = new List<VendorDefined>();

                    if (_vendorDefinedList.Where(l => l.EncryptionKey == record.EncryptionKey).Count() > 0)
                    {
                        _logger.Debug(string.Format("Vendor defined line with name '{0}' already exists", record.Name));
                        return;
                    }

                    _vendorDefinedList.Add(record);
                }
                else
                {
                    // When parsing fails, the flag depends on whether the record's version is
                    // still accepted by Tools.IsLicenseFileVersionFit.
                    IsLicenseFileVersionSupported = Tools.IsLicenseFileVersionFit(record.Version);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("ProcessVendorDefinedLine Error. line: {0}", line), ex);
            }
        }

        /// <summary>
        /// Returns true as soon as any non-tunnel, non-loopback adapter has the given MAC. It
        /// returns false if there are no interfaces, no match or an exception occurs.
        /// </summary>
        private bool ProcessMACAddress(string macAddress)
        {
            bool result = false;

            try
            {
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
                if (interfaces == null || interfaces.Length < 1)
                {
                    _logger.Error("No network interfaces were found.");
                    return false;
                }

                foreach (NetworkInterface adapter in interfaces)
                {
                    if (adapter.NetworkInterfaceType == NetworkInterfaceType.Tunnel
                            || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    PhysicalAddress address = adapter.GetPhysicalAddress();

                    _logger.InfoFormat("Adapter Description: {0} Id: {1} IsReceiveOnly: {2} Name: {3} NetworkInterfaceType: {4} OperationalStatus: {5} Speed: {6} SupportsMulticast: {7} MAC: {8}",
                        adapter.Description, adapter.Id, adapter.IsReceiveOnly, adapter.Name, adapter.NetworkInterfaceType, adapter.OperationalStatus, adapter.Speed, adapter.SupportsMulticast, address.ToString());

                    // PhysicalAddress.ToString() yields hex digits with no separators, such as
                    // 001122334455. A license MAC written as 00-11-22-33-44-55 therefore never
                    // matches, and only letter case is ignored.
                    if (address.ToString().ToLower().Equals(macAddress.ToLower()))
                    {
                        _logger.Info("Matching MAC found");
                        result = true;
                        break;
                    }
                }

                if (!result)
                {
                    _logger.Error(string.Format("Could not find MAC Address: {0}", macAddress));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("ProcessMACAddress error for MAC: {0}", macAddress), ex);
                result = false;
            }
            return result;
        }
    }
}
