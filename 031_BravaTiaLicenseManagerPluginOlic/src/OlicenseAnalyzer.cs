/*
 * Turns Olicense output into the plugin's license analysis. AnalyzeOutput parses the output stream
 * with OlicenseLicenseOutputParser and builds one server node from the parsed header. It then maps
 * each parsed license to a feature with one expiration entry and its active usages. Next it
 * downgrades the status or node when features are missing or all carry errors, and finally
 * doPooling folds together features that share a key. Node status is reported as UP without
 * looking at its inputs, and the usage position is reported as byte 0 with no request time.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Olicense
{
    public class OlicenseAnalyzer: LicenseManagerAnalyzer
    {
        /// <summary>
        /// The status output, node and host synonyms are ignored; AnalyzeOutput decides whether the
        /// Olicense node is up by setting IsUp.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            return LicenseManagerStatus.UP;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            if (licenseOutput == null)
            {
                throw new ArgumentNullException("licenseOutput");
            }
            var analysis = new LicenseManagerAnalysis();
            // Olicense output supplies no request time, so the header starts as UP with the
            // message "ok" and may be downgraded further down.
            analysis.Header.RequestTimeUtc = null;
            analysis.Header.Status = LicenseManagerStatus.UP;
            analysis.Header.StatusDescription = new OutputState { Message = "ok" };

            OlicenseLicenseOutputParser OlicenseOutputParser = new OlicenseLicenseOutputParser();
            Tuple<OlicenseLicenseOutputParser.OlicenseHeader, List<OlicenseLicenseOutputParser.OlicenseLicense>> res = OlicenseOutputParser.Parse(licenseOutput.OutputStream);
            // A null parse result returns null to the caller instead of an analysis.
            if (res == null)
            {
                analysis.Header.Status = LicenseManagerStatus.UNKNOWN;
                PluginLogger.Instance().WarnFormat("Failed to find any license in the current output file, put Server Status to UNKNOWN");
                return null;    
            }
            OlicenseLicenseOutputParser.OlicenseHeader parsedHeader = res.Item1;
            analysis.LicenseServerNodes = new List<ILicenseManagerNode>();
            // Only one node is created, holding the header's server name and port, which is why
            // the all-errors check below addresses it as index 0.
            ILicenseManagerNode olicenseNode = new LicenseManagerNode()
            {
                ServerName = parsedHeader.ServerName,
                Port = parsedHeader.Port,
                IsUp = true
            };
                
            analysis.LicenseServerNodes.Add(olicenseNode);
            foreach (var licenseParse in res.Item2)
            {
                ILicenseManagerFeature feature = new LicenseManagerFeature();
                feature.Vendor = licenseParse.Vendor;
                feature.Version = licenseParse.Version;
                feature.Name = licenseParse.FeatureName;
                // This counts usage records, not the licenses they hold: two records of 3 licenses
                // each give 2 here, while each record keeps its own 3 in NumOfLicenses.
                feature.NumberOfLicensesInUse = (licenseParse.LicensesInUse != null) ? licenseParse.LicensesInUse.Count : 0 ;
                feature.Quantity = licenseParse.Quantity;
                feature.LicenseType = licenseParse.LicenseType;
                feature.ErrorMessage = licenseParse.ErrorMessage;
                feature.ExpirationDates = new List<IExpirationDate>();
                // Each parsed license contributes exactly one expiration entry carrying its full
                // quantity; features that share a key are combined later in doPooling.
                feature.ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = licenseParse.ExpirationDate, Quantity = licenseParse.Quantity });
                feature.ActiveLicenses = new List<ILicenseInUse>();

                if (licenseParse.LicensesInUse  != null)
                {
                    foreach (var usageParse in licenseParse.LicensesInUse)
                    {
                        var usage = new LicenseUsage();
                        usage.LicenseUser = new User(usageParse.User);
                        usage.WorkstationName = usageParse.Workstation;
                        usage.NumOfLicenses = usageParse.LicensesInUse;
                        // Every usage is attributed to the single header server and port, and
                        // Borrowed is fixed at 0.
                        usage.ServerName = parsedHeader.ServerName.ToString();
                        usage.ServerPort = parsedHeader.Port;
                        usage.Borrowed = 0;
                        feature.ActiveLicenses.Add(usage);
                    }
                }
                
                analysis.Features.Add(feature);
            }
            // Zero features means nothing usable was parsed, so the server status drops to UNKNOWN
            // while the analysis is still returned.
            if (analysis.Features.Count == 0)
            {
                analysis.Header.Status = LicenseManagerStatus.UNKNOWN;
                PluginLogger.Instance().WarnFormat("Failed to find any license in the current output file, put Server Status to UNKNOWN");
            }
            // Enumerable.All is true for an empty list, so with no features the node is also
            // marked down with the allow-info message; with three features, the check fires only
            // if all three carry an error message.
            if (analysis.Features.All(f => (f.ErrorMessage != null)))
            {
                analysis.LicenseServerNodes[0].ErrorMessage = "In order to view usage, please check \"allow info\" in Olicense dashboard for all features";
                analysis.LicenseServerNodes[0].IsUp = false;
            }
            // Pooling runs after the status checks, so those checks counted features before
            // duplicates were merged.
            doPooling(analysis);
            return analysis;
        }
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // The header gets no request time and the usage offset is set to 0 on every call.
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }
        /// <summary>
        /// Groups features with the key comparer, merges each group's later members into its first
        /// member and removes them from analysis.Features. GroupBy reads the whole list when the
        /// foreach starts, so removals made inside the loop do not change the groups already
        /// formed. A failed removal is logged and then raised as an exception whose message carries
        /// the header request time.
        /// </summary>
        private void doPooling(ILicenseManagerAnalysis analysis)
        {
            LicenseManagerFeatureKey comparer = new LicenseManagerFeatureKey();

            foreach (var sameFeatures in analysis.Features.GroupBy(f =>
                                                                    f, comparer))
            {
                var first = sameFeatures.First();
                // For features A, B and A2, where A and A2 share a key, the group is {A, A2}: A2
                // is merged into A and removed, leaving A and B.
                if (sameFeatures.Count() > 1)
                {
                    PluginLogger.Instance().InfoFormat("There are features with the same key {1}.",
                        sameFeatures.Count(), first.GetKeyString()); ;

                    foreach (var feature in sameFeatures.Skip(1))
                    {
                        first.Merge(feature);

                        if (!analysis.Features.Remove(feature))
                        {
                            PluginLogger.Instance().ErrorFormat("Failed to remove duplicate feature from the list. Feature:{0} ", feature.Name);
                            throw new Exception(string.Format("Failed validating uniquesness of features in the list, analysis time:{0}", analysis.Header.RequestTimeUtc));
                        }
                    }
                }
            }
        }
    }

}
