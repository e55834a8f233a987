/*
 * Turns license text into the lists the rest of the library uses. For raw output strings, each
 * string is parsed line by line into a shared static handler list, then reduced to effective
 * features and vendor-defined entries. For license files, it collects paths (or passes the content
 * through), reads each one into a LicenseFileHandler, and the internal Build methods reduce those
 * handlers. Duplicate entries are dropped by encryption key, entries issued after today are
 * ignored, and the newest issue wins within each group.
 */
using BravaTia.LicenseManager.Shared;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.LicenseManager.Shared.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Domain;
using BravaTia.LicenseManager.VO;

namespace BravaTia.LicenseManager
{
    public class LicenseParserHandler
    {
        /// <summary>
        /// Static, so every instance shares it. StringToLicenseFileFromOutput replaces it on each
        /// call, and it always holds only the result of the latest output string parsed.
        /// </summary>
        private static List<LicenseFileHandler> _resLicenseList = new List<LicenseFileHandler>();
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseParserHandler));

        /// <summary>
        /// Produces one FeatureVendorBravaTiaLic per output string, in input order. Each string is
        /// parsed without key validation, and its features and vendor-defined entries are built
        /// from that string alone, because the shared list is reset before each build. An output
        /// that fails to parse still adds an entry, built from an empty handler list.
        /// </summary>
        public List<FeatureVendorBravaTiaLic> GetLicenseFileList(List<string> fileOutput)
        {
            FeatureVendorBravaTiaLic license = null;

            var licenseFeaturesAndVendorDefinesList = new List<FeatureVendorBravaTiaLic>();
            if (fileOutput != null && fileOutput.Count > 0)
            {
                foreach (var output in fileOutput)
                {
                    // This must run before the two Build calls, because it is what refills
                    // _resLicenseList for this string.
                    StringToLicenseFileFromOutput(false, output);
                    var effectiveLicenseFeatureList = BuildEffectiveFeatures(_resLicenseList);
                    var vendorDefinedList = BuildVendorDefinedList(_resLicenseList);

                    license = new FeatureVendorBravaTiaLic(effectiveLicenseFeatureList, vendorDefinedList);
                    licenseFeaturesAndVendorDefinesList.Add(license);
                }
            }
            else
            {
                // A null or empty input returns an empty list, not null.
                _logger.Error("No license output string received");
            }
           
            return licenseFeaturesAndVendorDefinesList;
        }
        private const string LicenseFileExtension = "lic";
        /// <summary>
        /// Compared with LicenseFilesManager.NoneCustomerId to decide whether the input to
        /// ReadLicFile is a directory to scan or a single entry passed as it is.
        /// </summary>
        private string _customerName;
        public LicenseParserHandler(string customerName)
        {
            _customerName = customerName;
        }

        internal List<LicenseFileHandler> ReadLicFile(string licenseFilesLocationOrContent, bool encryptionValidate)
        {
            return ReadLicenseFiles(licenseFilesLocationOrContent, encryptionValidate);
        }
         
        /// <summary>
        /// For the NoneCustomerId customer, it returns the full path of every .lic file in the
        /// given directory, or null when the directory does not exist. For any other customer, it
        /// returns a one-item list holding the argument unchanged.
        /// </summary>
        private List<String> GetLicenseFilesLocationsList(string licenseFilesLocationOrContent)
        {
            var licenseFilesLocationsList = new List<string>();

            if (_customerName == LicenseFilesManager.NoneCustomerId)
            {
               
                if (!Directory.Exists(licenseFilesLocationOrContent))
                {
                    _logger.ErrorFormat("License files location: [{0}] does not exist", licenseFilesLocationOrContent);
                    return null;
                }

                var dirInfo = new DirectoryInfo(licenseFilesLocationOrContent);
                // A three-letter extension pattern in GetFiles also matches longer extensions that
                // start with it, such as .licx. The extra check keeps only an exact .lic, ignoring
                // case.
                foreach (var fileInfo in dirInfo.GetFiles("*." + LicenseFileExtension).Where(f => string.Equals(f.Extension, "."+ LicenseFileExtension, StringComparison.InvariantCultureIgnoreCase)))
                {

                    licenseFilesLocationsList.Add(fileInfo.FullName);
                }
            }
            else
            {
                licenseFilesLocationsList.Add(licenseFilesLocationOrContent);
            }

            return licenseFilesLocationsList;
        }

        /// <summary>
        /// Returns null when no entry is found or anything throws. Otherwise it returns the
        /// handlers that read successfully, which may be an empty list. A missing directory makes
        /// the lookup return null, so the Count call throws and the catch returns null as well.
        /// </summary>
        private  List<LicenseFileHandler> ReadLicenseFiles(string licenseFilesLocationOrContent, bool encryptionValidate)
        {

            var licenseFiles = new List<LicenseFileHandler>();

            try
            {
                var files = GetLicenseFilesLocationsList(licenseFilesLocationOrContent);

                if (files.Count() == 0)
                {
                    _logger.Info("No license file was found.");
                    return null;
                }
                
                StringToLicenseFile(encryptionValidate, licenseFiles, files);

                return licenseFiles;
            }
            catch (Exception ex)
            {
                _logger.Error("Read license file failed", ex);
                return null;
            }
        }

        private void StringToLicenseFile(bool encryptionValidate, List<LicenseFileHandler> licenseFiles, List<string> files)
        {
            foreach (var file in files)
            {
                // Only directory paths are logged. For other customers an empty string is logged
                // in place of the entry.
                _logger.Info(string.Format("Reading license file: {0}", (_customerName == LicenseFilesManager.NoneCustomerId ? file: string.Empty)));

                var licenseFileHandler = new LicenseFileHandler(file, _customerName);
                // A handler that fails to read is dropped silently here, so the result may hold
                // fewer handlers than there were entries.
                if (licenseFileHandler.ReadLicenseFile(file, encryptionValidate))
                {
                    licenseFiles.Add(licenseFileHandler);
                }
            }

            _logger.Info("Finished processing license file/s.");
        }

        /// <summary>
        /// Splits the output on the platform newline, skipping empty lines, and feeds every line to
        /// one handler. Only the value readLine returns for the last line decides whether the
        /// handler is kept. If the output has no non-empty lines, the shared list stays empty.
        /// </summary>
        private static void StringToLicenseFileFromOutput(bool encryptionValidate, string output)
        {
            var LicenseOutputValidate = false;

            _logger.Info(string.Format("Reading output file: {0}", output));

            LicenseFileHandler licenseFileHandler = new LicenseFileHandler(output , LicenseFilesManager.NoneCustomerId);
            _resLicenseList = new List<LicenseFileHandler>();
            
            var file = output.Split(new []{ Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
             
            foreach (var line in file)
            {
                LicenseOutputValidate = licenseFileHandler.readLine(encryptionValidate , line);
            }

            if (LicenseOutputValidate) // the output is valid!!!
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
            //build a list of license features
            var effectiveLicenseFeatureList = new List<EffectiveLicenseFeature>();

            try
            {
                _logger.Info("Building effective licenses list");

                // Features of every handler are flattened into one list in handler order, and
                // handlers with a null feature list are skipped.
                var qAllFeatures = (from lic in licenseFiles
                                        where lic.FeaturesList != null
                                        from fe in lic.FeaturesList
                                        select fe)
                    .ToList();

                //Extract unique features (by encryption key everyting is unique)
                var qUniqueFeatures = qAllFeatures
                    .GroupBy(l => l.EncryptionKey)
                    .Select(g => g.First()).ToList();

                //filter (by date) && group by vendor, feature name, Value, order by latest date.
                var qFilteredUniqueFeatures = qUniqueFeatures.Where(l => l.IssuingDate.Date <= DateTime.UtcNow.Date)
                    .OrderByDescending(l => l.IssuingDate)
                    .GroupBy(l => new {l.VendorName, l.Name, l.Value});

                // The grouping is a deferred query, so this logging enumerates it separately from
                // the loop below. It runs only when Info logging is on.
                if (_logger.IsInfoEnabled)
                {
                    foreach (var featureGroup in qFilteredUniqueFeatures)
                    {
                        _logger.InfoFormat("\r\nLicense group by: {0}", featureGroup.Key);
                        foreach (var feature in featureGroup)
                        {
                            _logger.Info(string.Format(
                                "  Feature: {0}, version:{1}, vendor: {2}, quantity: {3}, issuing date: {4}, expiration date: {5}, policy: {6}",
                                feature.Name, feature.Version, feature.VendorName, feature.Quantity,
                                feature.IssuingDate.ToString("G"), feature.ExpirationDate.ToString("G"),
                                feature.Policy));
                        }
                        _logger.Info("\r\n=========================================================================================================");
                    }
                }

                //Loop through the groups
                foreach (var featureGroup in qFilteredUniqueFeatures)
                {
                    //Serve the latest version
                    var featureVersion = featureGroup.OrderByDescending(g => g.IssuingDate).First().Version;
                    var eff = new EffectiveLicenseFeature
                    {
                        FeatureName = featureGroup.Key.Name,
                        Version     = featureVersion, 
                        VendorName  = featureGroup.Key.VendorName,
                        Value       = featureGroup.Key.Value
                    };
                     

                    // Walks the group newest first. Each feature whose version fits and whose
                    // expiry is today or later adds its quantity. A -1 from any such feature makes
                    // the total unlimited, and later finite quantities do not change it. Expiry
                    // uses the local date, while the issue filter above uses the UTC date.
                    foreach (var feature in featureGroup)
                    {
                        if (Tools.IsLicenseFileVersionFit(feature.Version) &&
                            feature.ExpirationDate.Date >= DateTime.Now.Date)
                        {
                            //The license version can be handled and the license has not expired
                            if (feature.Quantity == -1) // Unlimited
                            {
                                eff.Quantity = -1;
                            }
                            else if (eff.Quantity != -1) // not Unlimited
                            {
                                eff.Quantity += feature.Quantity;
                            }
                        }
                        else if (feature.Quantity == 0 && feature.Policy == FeaturePolicies.overwrite)
                        {
                            //the latest quantity is 0 and the policy is overwrite -> feature is disabled.
                            eff = null;
                        }

                        // An overwrite feature ends the walk, and older features in the group are
                        // ignored. For example, with valid features newest first as increment 5,
                        // overwrite 10, increment 3, the 5 and 10 are added and the 3 is never
                        // reached.
                        if (feature.Policy == FeaturePolicies.overwrite) break;
                    }

                    if (eff != null)
                    {
                        // Features keeps the whole group, including entries that were skipped for
                        // expiry or version.
                        eff.Features = featureGroup.ToList();
                        effectiveLicenseFeatureList.Add(eff);
                    }
                }

                
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("\r\nEffective license list: ");
                    foreach (var feature in effectiveLicenseFeatureList)
                    {
                        if (!string.IsNullOrWhiteSpace(feature.Value))
                        {
                            _logger.Info(string.Format("Feature name: {0} version:{1} vendor: {2} value: {3} quantity: {4}", feature.FeatureName, feature.Version, feature.VendorName, feature.Value, feature.Quantity));
                        }
                        else
                        {
                            _logger.Info(string.Format("Feature name: {0} version:{1} vendor: {2} quantity: {3}", feature.FeatureName, feature.Version, feature.VendorName, feature.Quantity));
                        }
                    }
                    _logger.Info("\r\n=========================================================================================================");
                }

                return effectiveLicenseFeatureList;
            }
            catch (Exception ex)
            {

                _logger.Error("Build effective features list error", ex);

                // Any exception gives null instead of a partial list.
                return null;
            }
        }

        internal List<VendorDefined> BuildVendorDefinedList(List<LicenseFileHandler> licenseFiles)
        {
            return BuildVendorList(licenseFiles);
        }

        /// <summary>
        /// Uses the same key dedup and future-issue filter as the feature builder. Then, for each
        /// vendor and name pair, it keeps only the newest issued entry. There is no check on expiry
        /// or version here. An exception gives null.
        /// </summary>
        private List<VendorDefined> BuildVendorList(List<LicenseFileHandler> licenseFiles)
        {
            var licenseVendorList = new List<VendorDefined>();
            try
            {
                _logger.Info("Building vendors defined parameters list");
                
                var qAllVendorDefined = (from lic in licenseFiles
                                        where lic.VendorDefinedList != null
                                         from vd in lic.VendorDefinedList
                    select vd).ToList();

                var qUniqueVendorDefined = qAllVendorDefined.GroupBy(l => l.EncryptionKey)
                    .Select(g => g.First()).ToList();
                
                return qUniqueVendorDefined.Where(l => l.IssuingDate.Date <= DateTime.UtcNow.Date).OrderByDescending(l => l.IssuingDate)
                    .GroupBy(l => new { l.VendorName, l.Name }).Select(a => a.First()).ToList();
            }
            catch (Exception e)
            {
                _logger.Error("BuildVendorDefinedList Error", e);
                return null;
            }
        }

        /// <summary>
        /// Takes the server name and MAC address from the first handler only, and returns null for
        /// a null or empty list or on an exception.
        /// </summary>
        internal LicenseServer BuildLicenseServerDetails(List<LicenseFileHandler> licenseFiles)
        {
            LicenseServer licenseServer = null;
            try
            {
                _logger.Info("Building license server details (Name, MAC");

                if (licenseFiles != null && licenseFiles.Count > 0)
                {
                    licenseServer              = new LicenseServer();
                    licenseServer.ServerName   = licenseFiles[0].ServerName;
                    licenseServer.MacAddress   = licenseFiles[0].MACAddress;
                }
            }
            catch (Exception e)
            {
                _logger.Error("BuildLicenseServerDetails Error", e);
                licenseServer = null;
            }

            return licenseServer;
        }
    }
}
