/*
 * Turns license text into effective license data. Raw output strings are parsed statically into a
 * shared handler list, while a location-or-content string is read per instance through
 * LicenseFileHandler with the customer name. Both kinds of handler list then feed
 * BuildEffectiveFeatures and BuildVendorList. BuildEffectiveFeatures drops duplicate encryption
 * keys and features issued after today, groups the rest by vendor, name and value, and totals
 * their quantities. BuildVendorList keeps only the newest vendor-defined entry per vendor and
 * name. The builders log any exception and return null instead of throwing.
 */
using log4net;
using Newtonsoft.Json.Linq;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Server.Installer.Bootstrapper.LicenseManagement
{
    public class LicenseParserHandler
    {
        private const string LicenseFileExtension = "lic";

        /// <summary>
        /// Static, so every instance shares it; StringToLicenseFileFromOutput replaces it on each
        /// call, and GetLicenseFileList reads it right afterwards.
        /// </summary>
        private static List<LicenseFileHandler> _resLicenseList = new List<LicenseFileHandler>();
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseParserHandler));

        /// <summary>
        /// Passed to every LicenseFileHandler created by this instance and also decides whether the
        /// file text appears in the log.
        /// </summary>
        private string _customerName;

        /// <summary>
        /// Builds one FeatureVendorBravaTiaLic per output string, each from that string alone,
        /// because the shared list is reset before every parse. A null or empty input logs an error
        /// and returns an empty list, not null.
        /// </summary>
        public List<FeatureVendorBravaTiaLic> GetLicenseFileList(List<string> fileOutput)
        {
            FeatureVendorBravaTiaLic resVendorBravaTiaLic = null;
            List<FeatureVendorBravaTiaLic> licList = new List<FeatureVendorBravaTiaLic>();
            if (fileOutput != null && fileOutput.Count > 0)
            {
                foreach (string filePath in fileOutput)
                {                    
                    // Must run before the two builders, because they read the _resLicenseList this
                    // call has just replaced.
                    StringToLicenseFileFromOutput(false, filePath);
                    List<EffectiveLicenseFeature> resFeatureList = BuildEffectiveFeatures(_resLicenseList);
                    List<VendorDefined> resVendorDefinedList = BuildVendorDefinedList(_resLicenseList);
                    // Either builder can return null after a logged exception, and that null is
                    // passed into the constructor as it is.
                    resVendorBravaTiaLic = new FeatureVendorBravaTiaLic(resFeatureList, resVendorDefinedList);
                    licList.Add(resVendorBravaTiaLic);
                }
            }
            else
            {
                _logger.Error($"No license output string received");
            }

            return licList;
        }

        public LicenseParserHandler(string customerName)
        {
            _customerName = customerName;
        }

        internal List<LicenseFileHandler> ReadLicFile(string licenseFilesLocationOrContent, bool encryptionValidate)
        {
            return ReadLicenseFiles(licenseFilesLocationOrContent, encryptionValidate);
        }

        private List<string> GetLicenseFilesLocationsList(string licenseFilesLocationOrContent)
        {
            List<string> licenseFileList = new List<string>();
            // The input is never split or searched, so the result always holds exactly one entry,
            // the input string itself.
            licenseFileList.Add(licenseFilesLocationOrContent);
            return licenseFileList;
        }

        private List<LicenseFileHandler> ReadLicenseFiles(string licenseFilesLocationOrContent, bool encryptionValidate)
        {
            List<LicenseFileHandler> licenseFiles = new List<LicenseFileHandler>();

            try
            {
                var files = GetLicenseFilesLocationsList(licenseFilesLocationOrContent);
                if (files.Count() == 0)
                {
                    _logger.Info("No license file was found.");
                    return null;
                }

                // Fills licenseFiles in place; the same list object is then returned.
                StringToLicenseFile(encryptionValidate, licenseFiles, files);

                return licenseFiles;
            }
            catch (Exception ex)
            {
                // Any exception ends in null, so callers can tell a failed read from an empty
                // result list.
                _logger.Error($"Read license file failed", ex);
                return null;
            }
        }

        private void StringToLicenseFile(bool encryptionValidate, List<LicenseFileHandler> licenseFiles, List<string> files)
        {
            foreach (string licFile in files)
            {
                // The text is logged only when the customer is NoneCustomerId; for any other
                // customer an empty string is logged.
                _logger.Info($"Reading license file: {(_customerName == LicenseFilesManager.NoneCustomerId ? licFile : string.Empty)}");
                LicenseFileHandler licenseFileHandler = new LicenseFileHandler(licFile, _customerName);
                // Handlers whose read returns false are left out without a log entry.
                if (licenseFileHandler.ReadLicenseFile(licFile, encryptionValidate))
                {
                    licenseFiles.Add(licenseFileHandler);
                }
            }
            _logger.Info("Finished processing license file/s.");
        }

        private static void StringToLicenseFileFromOutput(bool encryptionValidate, string output)
        {
            bool applyLicense = false;
            _logger.Info($"Reading output file: {output}");
            // Always uses NoneCustomerId, whatever customer name the instance holds, so this path
            // does not depend on any instance.
            LicenseFileHandler licenseFileHandler = new LicenseFileHandler(output, LicenseFilesManager.NoneCustomerId);
            _resLicenseList = new List<LicenseFileHandler>();
            foreach (string inputLine in output.Split
            (new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Lines are fed in order, but applyLicense keeps only the result for the last
                // non-empty line. Output with no lines leaves it false, so the list stays empty.
                applyLicense = licenseFileHandler.readLine(encryptionValidate, inputLine);
            }

            if (applyLicense)
            {
                _resLicenseList.Add(licenseFileHandler);
            }

            _logger.Info("Finished processing license file/s.");
        }

        internal List<EffectiveLicenseFeature> BuildEffectiveFeaturesList(List<LicenseFileHandler> licenseFiles)
        {
            return BuildEffectiveFeatures(licenseFiles);
        }

        private List<EffectiveLicenseFeature> BuildEffectiveFeatures(List<LicenseFileHandler> licenseFiles)
        {
            List<EffectiveLicenseFeature> effectiveFeatures = new List<EffectiveLicenseFeature>();

            try
            {
                _logger.Info("Building effective licenses list");
                // The features are flattened, and per encryption key only the first entry in input
                // order is kept. Entries issued after today's UTC date are dropped and the rest
                // sorted newest first. GroupBy keeps that order inside each group, which the
                // quantity loop below relies on.
                var groupByFeatureVersionAndValue = licenseFiles
                    .Where(lic => lic.FeaturesList != null)
                    .SelectMany(lic => lic.FeaturesList, (lic, fe) => fe)
                    .ToList()
                    .GroupBy(l=>l.EncryptionKey)
                    .Select(g => g.First())  // Taking one only record from each group with same encryption key values
                    .Where(l => l.IssuingDate.Date <= DateTime.UtcNow.Date)
                    .OrderByDescending(l => l.IssuingDate)
                    .GroupBy(l => new { l.VendorName, l.Name, l.Value });

                if (_logger.IsInfoEnabled)
                {
                    foreach (var grp in groupByFeatureVersionAndValue)
                    {
                        _logger.InfoFormat("\r\nLicense group by: {0}", grp.Key);
                        foreach (LicenseFeature feature in grp)
                        {
                            _logger.Info($"  Feature: {feature.Name}, version:{feature.Version}, vendor: {feature.VendorName}, quantity: {feature.Quantity}, issuing date: {feature.IssuingDate.ToString("G")}, expiration date: {feature.ExpirationDate.ToString("G")}, policy: {feature.Policy}");
                        }

                        _logger.Info("\r\n=========================================================================================================");
                    }
                }

                foreach (var featureGroup in groupByFeatureVersionAndValue)
                {
                    // The group's version is the one of its most recently issued entry.
                    string version = featureGroup.OrderByDescending(g => g.IssuingDate).First().Version;
                    EffectiveLicenseFeature effectiveFeature = new EffectiveLicenseFeature()
                    {
                        FeatureName = featureGroup.Key.Name,
                        Version = version,
                        VendorName = featureGroup.Key.VendorName,
                        Value = featureGroup.Key.Value
                    };

                    foreach (LicenseFeature feature in featureGroup)
                    {
                        // An entry counts toward the quantity only when its version fits and it
                        // has not expired by today's local date.
                        if (Tools.IsLicenseFileVersionFit((feature).Version) && (feature).ExpirationDate.Date >= DateTime.Now.Date)
                        {
                            // For example, two valid entries with quantities 5 and 3 add 8 to the
                            // starting quantity. Once any valid entry has -1, the total stays -1
                            // and later entries add nothing.
                            if (feature.Quantity == -1)
                            {
                                effectiveFeature.Quantity = -1;
                            }
                            else if (effectiveFeature.Quantity != -1)
                            {
                                effectiveFeature.Quantity += feature.Quantity;
                            }
                        }
                        else
                        {
                            // An expired or unfitting Deny entry with quantity 0 discards the
                            // whole group. Because it is Deny, the check below breaks right away,
                            // so the null is never used inside the loop.
                            if (feature.Quantity == 0 && feature.Policy == FeaturePolicies.Deny)
                            {
                                effectiveFeature = null;
                            }
                        }

                        // Since entries run newest first, every older entry after the first Deny
                        // contributes nothing to the quantity.
                        if (feature.Policy == FeaturePolicies.Deny)
                            break;  //Will not import Deny initial license with non relevant version or expiration date
                    }

                    if (effectiveFeature != null)
                    {
                        // Features holds every entry in the group, including those that were
                        // skipped or came after a Deny break.
                        effectiveFeature.Features = featureGroup.ToList();
                        effectiveFeatures.Add(effectiveFeature);
                    }
                }

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("\r\nEffective license list: ");
                    foreach (EffectiveLicenseFeature feature in effectiveFeatures)
                    {
                        if (!string.IsNullOrWhiteSpace(feature.Value))
                        {
                            _logger.Info($"Feature name: {feature.FeatureName} version:{feature.Version} vendor: {feature.VendorName} value: {feature.Value} quantity: {feature.Quantity}");
                        }
                        else
                        {
                            _logger.Info($"Feature name: {feature.FeatureName} version:{feature.Version} vendor: {feature.VendorName} quantity: {feature.Quantity}");
                        }
                    }
                    _logger.Info("\r\n=========================================================================================================");
                }
                return effectiveFeatures;
            }
            catch (Exception ex)
            {
                _logger.Error("Build effective features list error", ex);
                return null;
            }
        }

        internal List<VendorDefined> BuildVendorDefinedList(List<LicenseFileHandler> licenseFiles)
        {
            return BuildVendorList(licenseFiles);
        }

        private List<VendorDefined> BuildVendorList(List<LicenseFileHandler> licenseFiles)
        {
            List<VendorDefined> vendorDefinedEffectiveList = new List<VendorDefined>();

            try
            {
                _logger.Info("Building vendors defined parameters list");
                // Uses the same key de-duplication, issue-date filter and newest-first order as
                // the feature list. It then keeps one entry per vendor and name, which is the most
                // recently issued one.
                var groupByVendorVersionAndValue = licenseFiles
                    .Where(lic => lic.VendorDefinedList != null)
                    .SelectMany(lic => lic.VendorDefinedList, (lic, vd) => vd)
                    .ToList()
                    .GroupBy(v => v.EncryptionKey)
                    .Select(g => g.First()) //Taking one only record from each group with same encryption key values
                    .Where(v => v.IssuingDate.Date <= DateTime.UtcNow.Date)
                    .OrderByDescending(v => v.IssuingDate)
                    .GroupBy(v => new
                    {
                        v.VendorName,
                        v.Name
                    }
                    ).Select(g => g.First());

                return groupByVendorVersionAndValue.ToList();
            }
            catch (Exception ex)
            {
                _logger.Error($"BuildVendorDefinedList Error", ex);
                return null;
            }
        }

        internal LicenseServer BuildLicenseServerDetails(List<LicenseFileHandler> licenseFiles)
        {
            LicenseServer licenseServer = null;

            try
            {
                // A null or empty handler list gives null, the same result as an exception.
                _logger.Info("Building license server details (Name, MAC");

                if (licenseFiles != null && licenseFiles.Count > 0)
                {
                    licenseServer = new LicenseServer();
                    // Only the first handler supplies the server name and MAC address, and any
                    // other handlers are not consulted.
                    licenseServer.ServerName = licenseFiles[0].ServerName;
                    licenseServer.MacAddress = licenseFiles[0].MACAddress;
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"BuildLicenseServerDetails Error", ex);
                licenseServer = null;
            }
            return licenseServer;
        }
    }
}
