/*
 * Parses a license server's text report, read line by line, into an ILicenseManagerAnalysis;
 * CmFactory picks this parser for servers older than 6.80. Analyze looks for section headers after
 * removing any leading '|' and whitespace. It hands the same StreamReader to that section's
 * parser, which reads lines until its section ends, and scanning resumes after those lines. The
 * available-licenses section builds the feature list and marks the server up, and the allocated
 * section records usage against the current feature list. The X-file section supplies
 * product/feature id pairs and transfer entries, and the pairs are used to remap vendors once the
 * stream is exhausted.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Common.Enums;

namespace BravaTia.LicenseManager.Plugin.CodeMeter.CMAnalyzer
{
    internal class CMAnalyzer : CMAnalyzerBase
    {
        private static readonly String HISTORY = string.Format("History:");
        private static readonly String PRODUCTCODE = string.Format("ProductCode ");
        private static readonly String FIRMCODE = string.Format("FirmCode ");

        private string ALLOCATED = string.Format("All allocated licenses:");
        private string AVAILABLE = string.Format("All available licenses:");
        private string INUSE_DELIMITER = string.Format("+--------------------------------------");
        /// <summary>
        /// Matches text such as "Serial: 3-1234567 FC:PC: 100:200", where groups 1 and 2 form the
        /// serial, group 3 is the vendor (FC) and group 4 is the feature name (PC).
        /// </summary>
        private Regex REG_IN_USE_FEATURE = new Regex(@"Serial: (\d+)-(\d+)\s*FC:PC:\s*(\d+):(\d+)");
        /// <summary>
        /// Needs exactly three spaces before PID and before User; group 1 takes the eight word
        /// characters after 0x and group 2 the user token, which may be empty.
        /// </summary>
        private Regex REG_ACCESSMODE = new Regex(@"AccessMode:\s* 0x(\w{8})   PID:\s*\w*   User:\s*(\S*)");
        private string FirstLine = string.Format("No.: ");

        public override ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo timezone)
        {
            ILicenseManagerAnalysis lmAnalysis = new LicenseManagerAnalysis();
            lmAnalysis.Features = new List<ILicenseManagerFeature>();

            // Stays empty unless an X-file section fills it through the out parameter; a later
            // X-file section replaces it.
            Dictionary<string, string> productAndFeatureIds = new Dictionary<string, string>();

            var str = sr.ReadLine();
            while (str != null)
            {
                str = str.TrimStart('|').Trim();
                if (str.StartsWith(AVAILABLE))
                {
                    PluginLogger.Instance().DebugFormat("Starting analyze licenses...");
                    lmAnalysis.Header.Status = LicenseManagerStatus.Up;
                    lmAnalysis.Header.StatusDescription = new OutputState { Key = OutputStateKey.UP };
                    AnalyzeLicenses(sr, lmAnalysis);
                }
                else if (str.StartsWith(ALLOCATED))
                {
                    PluginLogger.Instance().DebugFormat("Starting analyze in use licenses...");
                    // Passes the list that is current at this point; AnalyzeLicenses assigns a new
                    // list, so usage read before an available section is tied to the list that
                    // section replaces.
                    AnalyzeInUse(sr,lmAnalysis.Features);
                }
                else if (str.StartsWith(XFileSection))
                {
                    PluginLogger.Instance().DebugFormat("Starting analyze X File section...");
                    AnalyzeXFile(sr, lmAnalysis, out productAndFeatureIds);
                    var transferFeatures = AnalyzeTransferList(sr);
                    AddBorrowed(transferFeatures, lmAnalysis);
                }
                str = sr.ReadLine();
            }
            sr.ReadToEnd();

            // if the mapping exists, we need to replace the vendors
            ReplaceVendorAccordingToMapping(lmAnalysis, productAndFeatureIds);

            return lmAnalysis;
        }

        private void AnalyzeInUse(StreamReader sr, IEnumerable<ILicenseManagerFeature> features)
        {
            var str = sr.ReadLine();
            // The section ends at the first empty line or at end of stream.
            while (!string.IsNullOrEmpty(str))
            {
                str = str.TrimStart('|').Trim();
                //open rows with Serial number
                if (str.StartsWith("ID: "))
                {
                    ILicenseInUse licenseInUse = new LicenseUsage();
                    var featureName = string.Empty;
                    var vendor = string.Empty;
                    var fu = string.Empty;
                    bool read = true;
                    // Starts at -1 and is updated by reference as SetUser reads each line of the
                    // entry.
                    int numOfLicenses = -1;

                    var m = REG_IN_USE_FEATURE.Match(str);
                    if (m.Success)
                    {
                        featureName = m.Groups[4].Value;
                        vendor = m.Groups[3].Value;
                        fu = m.Groups[1].Value + "-" + m.Groups[2].Value;
                        PluginLogger.Instance().DebugFormat("Reading License in use entry for feature {0} and vendor {1}", featureName, vendor);
                    }

                    // The first pass handles the ID line itself, then each following line until
                    // one starts with the delimiter; that test runs on the raw line, so a
                    // delimiter with a leading '|' does not end the entry.
                    do
                    {
                        //AccessMode: 0x00000006 PID: 251     User: username
                        SetUser(str, ref numOfLicenses, featureName, vendor, licenseInUse, REG_ACCESSMODE );
                        if (str.TrimStart('|').Trim().StartsWith(Create))
                        {
                            SetStartTime(str, licenseInUse as LicenseUsage, RegCreate);
                        }
                        SetIP(str, licenseInUse);
                        str = sr.ReadLine();
                    }
                    while ((str != null && !str.StartsWith(INUSE_DELIMITER)) && read);

                    // Runs once per entry after all its lines are read; the delimiter line still
                    // in str is then skipped by the read below.
                    HandleNumOfLicenses(features, numOfLicenses, featureName, vendor, licenseInUse, ref read, fu);
                }
                str = sr.ReadLine();
            }
        }

        private void AnalyzeLicenses(StreamReader sr, ILicenseManagerAnalysis lmAnalysis)
        {
            IList<ILicenseManagerFeature> featuresAux = new List<ILicenseManagerFeature>();
            bool featureRead = false;
            ILicenseManagerFeature licenseManagerFeature = null;

            // A line must follow the header, because Trim is applied to ReadLine's result with no
            // null check.
            var str = sr.ReadLine().Trim();
            while (!string.IsNullOrEmpty(str))
            {
                str = str.TrimStart('|').Trim();
                if (str.StartsWith(FirstLine))
                {
                    Match m = RegFeature.Match(str);
                    // Reset on each entry, so quantity lines are treated as a repeat only when
                    // this entry matched a feature already collected.
                    featureRead = false;

                    if (m.Success)
                    {
                        string version = m.Groups[1].Value + "-" + m.Groups[2].Value;
                        // A feature is identified by name, vendor and version together; groups 1
                        // and 2 of 3 and 1234567 give version "3-1234567".
                        var features = featuresAux.Where(x => x.Name == m.Groups[4].Value && x.Vendor == m.Groups[3].Value && x.Version == version);

                        if (!features.Any())
                        {
                           // If the regex fails, licenseManagerFeature keeps its previous value,
                           // which is null before the first match.
                           licenseManagerFeature = GetManagerFeature(lmAnalysis, m, version);
                        }
                        else
                        {
                            licenseManagerFeature = features.First();
                            featureRead = true;
                        }
                    }
                }
                else if (str.StartsWith(FeatureQuantity))
                {
                    GetFeatureQuantity(str, featureRead, licenseManagerFeature, featuresAux);
                }
                str = sr.ReadLine();
            }
            // Replaces the whole list and does not merge into an existing one.
            lmAnalysis.Features = featuresAux;
        }
    }
}
