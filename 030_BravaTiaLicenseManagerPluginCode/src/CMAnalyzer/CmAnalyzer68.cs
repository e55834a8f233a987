/*
 * Parses CodeMeter tool output into a license analysis. Analyze scans the stream line by line. It
 * hands the block after a "Server:" line to AnalyzeLicenses, and the X file section to the
 * inherited X file and transfer list readers. AnalyzeLicenses walks "License:" entries, their
 * "Text:" line, quantity lines and "Handle:" usage entries, and calls AnalyzeInUse for each usage
 * entry. AnalyzeInUse reports where it stopped through _lastInUseLine, which the caller reads
 * straight after the call. Vendor names are remapped only after the whole stream is read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.CodeMeter.CMAnalyzer
{
    internal class CmAnalyzer68 : CMAnalyzerBase
    {
        private readonly string _handle = "Handle:";
        private readonly string _available = "Server:";
        /// <summary>
        /// Stop line of the last usage entry. Null or empty means the entry ran into a blank line
        /// or the end of the stream.
        /// </summary>
        private string _lastInUseLine;
        private string FirstLine = "License: ";
        /// <summary>
        /// Group 1 takes the eight characters after "0x" and group 2 the user text. For "Handle: 12
        /// AccessMode: 0x00000001 PID: 4321 User: svc" they are "00000001" and "svc".
        /// </summary>
        private Regex REG_ACCESSMODE = new Regex(@"Handle:\s+\d+\s+AccessMode:\s+0x(\w{8})\s+PID:\s*\w*\s+User:\s*(\S*)");
        private const string Text = "Text: ";
        protected override Regex REG_EXPIRATION_DATE => new Regex(@"Expiration Date:\s*(?<date>(?<year>\w{4})-(?<month>\w{2})-(?<day>\w{2}))T(?<hour>\w{2}):(?<minute>\w{2}):(?<second>\w{2})\s*\(UTC\)");



        public override ILicenseManagerAnalysis Analyze(StreamReader sr, TimeZoneInfo timezone)
        {

            ILicenseManagerAnalysis lmAnalysis = new LicenseManagerAnalysis();
            // Starts empty, so output with no "Server:" line gives no features rather than null.
            // Each license block replaces this list.
            lmAnalysis.Features = new List<ILicenseManagerFeature>();
            // Replaced by AnalyzeXFile's out value. Without an X file section it stays empty, and
            // the final remapping changes nothing.
            Dictionary<string, string> vendorMapping = new Dictionary<string, string>();
            for (string line = sr.ReadLine(); line != null; line = sr.ReadLine())
            {
                if (line.StartsWith(_available))
                {
                    PluginLogger.Instance().DebugFormat("Start analyzing licenses...");
                    lmAnalysis.Header.Status = LicenseManagerStatus.PrimaryServer;
                    lmAnalysis.Header.StatusDescription = new OutputState()
                    {
                        Key = Common.Enums.OutputStateKey.Succeeded,
                    };
                    AnalyzeLicenses(sr, lmAnalysis);
                }
                if (line.StartsWith(XFileSection))
                {
                    PluginLogger.Instance().DebugFormat("Starting analyzing X File section...");
                    AnalyzeXFile(sr, lmAnalysis, out vendorMapping);
                    var transferList = AnalyzeTransferList(sr);
                    AddBorrowed(transferList, lmAnalysis);

                }
            }

            sr.ReadToEnd();
            // Runs after the loop so the mapping applies to features from every section read
            // above.
            ReplaceVendorAccordingToMapping(lmAnalysis, vendorMapping);
            return lmAnalysis;
        }


        private void AnalyzeLicenses(StreamReader sr, ILicenseManagerAnalysis lmAnalysis)
        {
            IList<ILicenseManagerFeature> features = new List<ILicenseManagerFeature>();
            bool foundDuplicate = false;
            ILicenseManagerFeature finalFeature = null;
            // Only this first line is trimmed before the test, so a whitespace-only line here ends
            // the block. Later lines are read untrimmed, so only a truly empty one stops the loop.
            var lineInFile = sr.ReadLine().Trim();
            while (!string.IsNullOrEmpty(lineInFile))
            {
                lineInFile = lineInFile.TrimStart('|').Trim();

                if (lineInFile.StartsWith(FirstLine))
                {
                    var match = RegFeature.Match(lineInFile);

                    foundDuplicate = false;
                    if (match.Success)
                    {
                        // Groups 1 and 2 are joined with a dash, so "100" and "2001" give
                        // "100-2001". Name, vendor and this key identify a feature.
                        string version = match.Groups[1].Value + "-" + match.Groups[2].Value;
                        var featuresWithTheSameNameAndVendors = features.Where(
                            x => x.Name == match.Groups[4].Value && x.Vendor == match.Groups[3].Value &&
                                 x.Version == version);
                        if (!featuresWithTheSameNameAndVendors.Any())
                        {
                            finalFeature = GetManagerFeature(lmAnalysis, match, version);
                            // The next line is used only if it starts with "Text: ". The loop then
                            // moves on to the following line in either case.
                            lineInFile = sr.ReadLine().TrimStart().TrimStart('|').Trim();
                            if (lineInFile.StartsWith(Text))
                            {
                                finalFeature.ProductName = lineInFile.Replace(Text, string.Empty);
                                PluginLogger.Instance().DebugFormat("Found product: " + finalFeature.ProductName);
                            }
                        }

                        else
                        {
                            // A repeated name, vendor and version reuses the earlier feature, and
                            // the flag tells GetFeatureQuantity so.
                            finalFeature = featuresWithTheSameNameAndVendors.First();
                            foundDuplicate = true;
                        }

                    }
                }
                else if (lineInFile.StartsWith(_handle))
                {
                    PluginLogger.Instance().DebugFormat("Start analyzing in use licenses...");
                    // Usage lines belong to the latest "License:" entry.
                    AnalyzeInUse(sr, features, finalFeature.Name, finalFeature.Vendor, finalFeature.Version, lineInFile);
                    if (string.IsNullOrEmpty(_lastInUseLine))
                    {
                        break;
                    }
                }
                else if (lineInFile.StartsWith(FeatureQuantity))
                {
                    GetFeatureQuantity(lineInFile, foundDuplicate, finalFeature, features);
                }

                lineInFile = sr.ReadLine();
            }

            lmAnalysis.Features = features;
        }

        private void AnalyzeInUse(StreamReader sr, IEnumerable<ILicenseManagerFeature> features, string featureName,
                                  string featureVendor, string featureVersion, string line)
        {
            ILicenseInUse usage = new LicenseUsage();
            bool allUsersAreFound = true;
            // Starts at -1 and is updated through ref by SetUser before HandleNumOfLicenses
            // receives it.
            int numOfUsage = -1;

            PluginLogger.Instance().DebugFormat("Reading License in use entry for feature " + featureName + " and vendor " + featureVendor);
            //I need to check if line begins with "UserID:" cause in some cases lines are empty
            while (!string.IsNullOrEmpty(line) && !line.StartsWith("UserID: "))
            {
                // The Handle line passed in is the first line processed. Each line is offered to
                // the user, start time and IP setters.
                SetUser(line, ref numOfUsage, featureName, featureVendor, usage, REG_ACCESSMODE);

                if (line.StartsWith(Create) && RegCreate.Match(line).Success)
                {
                    SetStartTime(line, usage, RegCreate);
                }
                SetIP(line, usage);

                line = sr.ReadLine();
                line = line?.Trim();
            }
            // Kept for the caller. A "UserID: " stop line is consumed here and is not analyzed
            // again.
            _lastInUseLine = line;

            HandleNumOfLicenses(features, numOfUsage, featureName, featureVendor, usage, ref allUsersAreFound, featureVersion);
        }
    }

}
