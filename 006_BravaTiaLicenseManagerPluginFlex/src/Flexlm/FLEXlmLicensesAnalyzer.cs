using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    /// <summary>
    /// Analyzes FLEXlm license output (-a).
    /// </summary>
    /// <remarks>Requires for output to be ASCII. If you use the -c licfile_list option to specify
    /// more than one license file, the file separator character for the platform will be used 
    /// in the output. On UNIX platforms, the character is a colon (:); on PCs, it is a semicolon (;).</remarks>
    public class FLEXlmLicensesAnalyzer
    {
        /// <summary>
        /// Gets or sets the params cache.
        /// </summary>
        /// <value>The params cache.</value>
        private IParamsCache ParamsCache { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FLEXlmLicensesAnalyzer"/> class.
        /// </summary>
        /// <param name="paramsCache">The params cache.</param>
        public FLEXlmLicensesAnalyzer(IParamsCache paramsCache)
        {
            ParamsCache = paramsCache;
        }

        /// <summary>
        /// Analyzes the specified instance of LicenseOutput containing the lmstat log and feature output.
        /// </summary>
        /// <param name="licenseOutput">The instance of LicenseOutput containing lmstat log and feature specific output.</param>
        /// <param name="server">The licence manager analysis data structure.</param>
        /// <param name="timeZone">The time zone.</param>
        /// <param name="readingLicenseFile">set to true when the provided license file is being injested.</param>
        public void Analyze(LicenseOutput licenseOutput, ILicenseManagerAnalysis server, TimeZoneInfo timeZone, bool readingLicenseFile)
        {
            var allfeatures = new List<ILicenseManagerFeature>();
            string line;
            FlexLMLineType type;

            string recentFeatureVendor = null;

            // The initial vendor is taken from the header only when the licence manager answered;
            // for a down or infrastructure status it stays null until a vendor daemon line is
            // read.
            if (server.Header.Status != LicenseManagerStatus.Down && server.Header.Status != LicenseManagerStatus.Infrastructure)
            {
                // Before 11.9 the vendor is only inferred when exactly one vendor is known, since
                // with several there is no way to tell which one owns the first feature block;
                // from 11.9 the last listed vendor is used.
                if (server.Header.Version < new Version(11, 9))
                {
                    if (server.Vendors != null && server.Vendors.Count == 1) recentFeatureVendor = server.Vendors[0].Name;
                }
                else
                {
                    if (server.Vendors != null && server.Vendors.Count > 0) recentFeatureVendor = server.Vendors.Last().Name;
                }
            }

            // Feature lines carry dates without a year, so the request year is supplied; it falls
            // back to the current UTC year when the header has no request time.
            int featureRequestYear = server.Header.RequestTimeUtc != null ? server.Header.RequestTimeUtc.GetValueOrDefault().Year : DateTime.UtcNow.Year;

            List<string> oneLicenseLines = null;

            StreamReader reader = licenseOutput.OutputStream;
            while ((line = reader.ReadLine()) != null)
            {
                type = GetFlexLMLineType(line);

                // Everything after the lmstat -i note is outside the feature listing, so reading
                // stops there.
                if (type == FlexLMLineType.VendorEnd) break;

                switch (type)
                {
                    // A "Users of" line starts a new feature block, so the block collected so far
                    // is analysed first, with the vendor that was current while it was read.
                    case FlexLMLineType.LicensedProduct:

                        if (oneLicenseLines != null)
                        {
                            var feature = AnalyzeOneLicenseLines(licenseOutput, timeZone, readingLicenseFile, recentFeatureVendor, oneLicenseLines, featureRequestYear);
                            if (feature != null) allfeatures.AddRange(feature);
                        }

                        oneLicenseLines = new List<string>();
                        oneLicenseLines.Add(line);
                        break;
                    case FlexLMLineType.VendorDaemonUp:
                    case FlexLMLineType.VendorDaemonDown:

                        // Add the previous license before anlaysis of vendor daemon line
                        if (oneLicenseLines != null)
                        {
                            var feature = AnalyzeOneLicenseLines(licenseOutput, timeZone, readingLicenseFile, recentFeatureVendor, oneLicenseLines, featureRequestYear);
                            if (feature != null) allfeatures.AddRange(feature);
                        }
                        // ...., vendor daemon  starts on FLOAT, LX64.54: 11-21
                        // ...., vendor daemon is down 
                        var vendor = AnalyzeVendor(line.ToString());

                        // Assumes Vendors is not null here; the null checks above only guard the
                        // initial vendor lookup.
                        server.Vendors.Add(vendor);

                        recentFeatureVendor = vendor.Name;

                        oneLicenseLines = null;
                        break;
                    case FlexLMLineType.VersionInUse:
                    case FlexLMLineType.LicenseInUse:
                    case FlexLMLineType.NodeLockedInUse:
                    case FlexLMLineType.FloatingInUse:
                    case FlexLMLineType.Reservation:
                    case FlexLMLineType.VendorString: // does not refer to a feature
                        // These lines belong to the current feature block; one appearing before
                        // any "Users of" line would find oneLicenseLines null.
                        oneLicenseLines.Add(line);
                        break;
                    case FlexLMLineType.VendorError:
                    case FlexLMLineType.StatusDate:
                    case FlexLMLineType.VendorDaemonStatus:
                    case FlexLMLineType.HeaderEnd:
                    case FlexLMLineType.LMgrdStopped: // 'LMSTAT' is not recognized as an internal or external command, operable program or batch file."
                        continue;
                }
            }

            // The last block has no following "Users of" or vendor line to flush it, so it is
            // analysed after the loop.
            if (oneLicenseLines != null)
            {
                var feature = AnalyzeOneLicenseLines(licenseOutput, timeZone, readingLicenseFile, recentFeatureVendor, oneLicenseLines, featureRequestYear);
                if (feature != null) allfeatures.AddRange(feature);
            }

            if (allfeatures != null)
            {
                // handle nodelocked licenses
                allfeatures.Where(nl => nl.LicenseType == LicenseTypes.Nodelock && nl.NumberOfLicensesInUse == 0).ToList().ForEach(nl =>
                {
                    // handle nodelocked licenses
                    if (nl.ActiveLicenses != null && nl.ActiveLicenses.Count > 0)
                        nl.NumberOfLicensesInUse = nl.ActiveLicenses.Sum(al => al.NumOfLicenses);
                });
            }

            // remove duplicates product features
            server.Features = new List<ILicenseManagerFeature>();
            // Two features are duplicates when vendor, name, quantity, active session count,
            // version, licence type and the first session's host ID all match; the first one seen
            // is kept.
            var allfeaturesFiltered = new Dictionary<Tuple<string, string, int, int, string, LicenseTypes, string>, ILicenseManagerFeature>();
            foreach (var feature in allfeatures)
            {
                var featureKey = Tuple.Create(feature.Vendor,
                                              feature.Name,
                                              feature.Quantity,
                                              feature.ActiveLicenses != null ? feature.ActiveLicenses.Count : 0,
                                              feature.Version,
                                              feature.LicenseType,
                                              feature.ActiveLicenses == null || feature.ActiveLicenses.Count == 0 ? null : feature.ActiveLicenses[0].HostID);

                if(!allfeaturesFiltered.ContainsKey(featureKey))
                    allfeaturesFiltered.Add(featureKey, feature);
                else
                    PluginLogger.Instance().InfoFormat("Found duplicate feature uses. Feature name: {0}, Vendor: {1}, Version: {2}. Duplicate enriy will be ignored",
                                                       feature.Name, feature.Vendor, feature.Version);
            }

            server.Features = allfeaturesFiltered.Values.ToList();
        }

        /// <summary>
        /// Analyzes the one license lines.
        /// </summary>
        /// <param name="licenseOutput">The license output.</param>
        /// <param name="timeZone">The time zone of the licence manager.</param>
        /// <param name="readingLicenseFile">set to true when the file is ingested.</param>
        /// <param name="recentLicenseVendor">The recent license vendor.</param>
        /// <param name="oneLicenseLines">The one license lines.</param>
        /// <param name="requestDateYear">The request date year.</param>
        /// <returns>ILicenseManagerFeature.</returns>
        private List<ILicenseManagerFeature> AnalyzeOneLicenseLines(LicenseOutput licenseOutput, TimeZoneInfo timeZone, bool readingLicenseFile,
                                                                    string recentLicenseVendor, List<string> oneLicenseLines, int requestDateYear)
        {
            List<ILicenseManagerFeature> lics;

            // The analyzer is chosen by vendor name, so the vendor must be set before the block is
            // analysed.
            var lineAnalyzer = CreateLicenseAnalyzer(recentLicenseVendor);
            lics = lineAnalyzer.Analyze(oneLicenseLines, licenseOutput, timeZone, readingLicenseFile, recentLicenseVendor, requestDateYear);
            // Every feature in the block is stamped with the block's vendor, overriding whatever
            // the line analyzer set.
            lics.ForEach(lic => { lic.Vendor = recentLicenseVendor; });

            // An invalid block is dropped unless its first feature carries an error message, so
            // reported errors still reach the output.
            if (!lineAnalyzer.Valid)
            {
                if (lics.Count <= 0 || lics[0].ErrorMessage == null)
                    lics = null;
            }

            return lics;
        }

        /// <summary>
        /// Creates the license analyzer.
        /// </summary>
        /// <param name="recentLicenseVendor">The recent license vendor.</param>
        /// <returns>a FLEXlmLicenseAnalyzer appropriate for the cpecific license vendor.</returns>
        private FLEXlmLicenseAnalyzer CreateLicenseAnalyzer(string recentLicenseVendor)
        {
            // Vendor names are compared case-sensitively and must match exactly.
            if ("ibmratl".Equals(recentLicenseVendor))
                return new RationalLicenseAnalyzer(this.ParamsCache);

            if ("MSC".Equals(recentLicenseVendor))
                return new MSCOutputAnalyzer(this.ParamsCache);

            return new FLEXlmLicenseAnalyzer();
        }

        /// <summary>
        /// Gets the type of the FLEXlm line.
        /// </summary>
        /// <param name="outputLine">The output line.</param>
        /// <returns>FlexLMLineType.</returns>
        private FlexLMLineType GetFlexLMLineType(string outputLine)
        {
            // Checks run in order and the first match wins, so the more specific phrases must stay
            // ahead of the general ones.
            var lineType = FlexLMLineType.Other;

            if (outputLine.IndexOf(": UP ") > -1)
                lineType = FlexLMLineType.VendorDaemonUp;
            else if (outputLine.IndexOf("The desired vendor daemon is down") > -1)
                lineType = FlexLMLineType.VendorDaemonDown;
            else if (outputLine.IndexOf("RESERVATION") > -1)
                lineType = FlexLMLineType.Reservation;
            else if (outputLine.StartsWith("Users of features served by"))
                lineType = FlexLMLineType.Other;
            else if (outputLine.StartsWith("Users of"))
                lineType = FlexLMLineType.LicensedProduct;
            else if (outputLine.IndexOf(", vendor:") > -1)
                lineType = FlexLMLineType.VersionInUse;
            else if (outputLine.IndexOf("nodelocked license, locked to") > -1 ||
                     outputLine.IndexOf("nodelocked license locked to") > -1 ||
                     outputLine.IndexOf("uncounted nodelocked license locked to") > -1 ||
                     outputLine.IndexOf("nodelocked licenselocked to") > -1 ||
                     outputLine.IndexOf("nodelocked licenselocked to") > -1)
                lineType = FlexLMLineType.NodeLockedInUse;
            else if (outputLine.IndexOf("floating license") > -1)
                lineType = FlexLMLineType.FloatingInUse;
            else if (outputLine.IndexOf(", start ") > -1 || outputLine.IndexOf(",start ") > -1)
                lineType = FlexLMLineType.LicenseInUse;
            else if (outputLine.IndexOf("NOTE: lmstat -i does not") > -1)
                lineType = FlexLMLineType.VendorEnd;
            else if (outputLine.Trim().StartsWith("vendor_string:"))
                lineType = FlexLMLineType.VendorString;
            return lineType;
        }

        /// <summary>
        /// Analyzes the specified header line.
        /// </summary>
        /// <param name="headerLine">The header line.</param>
        /// <returns>VendorDetails.</returns>
        private IVendorDetails AnalyzeVendor(string headerLine)
        {
            IVendorDetails vendor = new VendorDetails();
            try
            {
                //adskflex: UP v11.12.1
                headerLine = headerLine.Trim();

                // If there is no colon, IndexOf returns -1 and Substring throws; the catch below
                // then marks the vendor as down with no name.
                int vendorDetailsSplitter = headerLine.IndexOf(":");
                vendor.Name = headerLine.Substring(0, vendorDetailsSplitter).Trim();

                // The search starts at the colon so "UP" inside the vendor name is not matched.
                int vendorVersionSplitter = headerLine.IndexOf("UP", vendorDetailsSplitter);
                if (vendorVersionSplitter >= 0)
                {
                    // The version is everything after "UP ", e.g. "adskflex: UP v11.12.1" gives
                    // "v11.12.1".
                    var version = headerLine.Substring(vendorVersionSplitter + 3); //after UP and an empty space
                    vendor.Status = VendorStatus.Up;
                    vendor.Version = version;
                }
                else
                {
                    vendor.Status = VendorStatus.Down;
                    vendor.Error = headerLine;
                    PluginLogger.Instance().Error(string.Format("Vendor daemon problem: {0}", headerLine));
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error analyzing line: " + headerLine, ex);
                vendor.Status = VendorStatus.Down;
            }
            return vendor;
        }
    }
}
