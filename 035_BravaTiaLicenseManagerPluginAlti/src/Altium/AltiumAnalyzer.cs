/*
 * Turns the JSON text of an Altium license query into an ILicenseManagerAnalysis. Analyze
 * deserializes the whole stream into _altiumMergedOutputData, and ConvertToLicenseManagerAnalysis
 * then reads that field, so it must be set first. Each license becomes a feature, gets its
 * matching leases, is trimmed by ValidateLicenseUsage and is added or merged by name. Failures
 * reach Analyze, which reports them in the header instead of throwing.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.LicenseManager.Plugin.Altium.JSON;
using BravaTia.LicenseManager.Plugin.Altium.JSON.Entities;
using log4net;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Altium.Altium
{
    public class AltiumAnalyzer
    {
        /// <summary>
        /// Instance state holding the output of the latest Analyze call, so concurrent Analyze
        /// calls on one instance would share it.
        /// </summary>
        AltiumMergedOutputData _altiumMergedOutputData;

        /// <summary>
        /// Analyze the server output
        /// </summary>
        /// <param name="licenseOutput">The license query output</param>
        /// <param name="hostname">Server hostname</param>
        internal ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone, string hostname)
        {
            PluginLogger.Instance().Info("Analyze Altium message from server " + hostname);
            // Created before the try so the catch has a header to mark; if conversion throws, this
            // empty result is returned, not a partial one.
            ILicenseManagerAnalysis analysisResults = new LicenseManagerAnalysis();
            try
            {
                StreamReader outputReader = licenseOutput.OutputStream;
                _altiumMergedOutputData = JSONHelper.Deserialise<AltiumMergedOutputData>(outputReader.ReadToEnd());
                analysisResults = ConvertToLicenseManagerAnalysis();
            }
            catch (Exception e)
            {
                // A bad payload yields an ATTENTION result with InvalidData and the exception
                // message rather than an exception.
                analysisResults.Header.Status = BravaTia.Shared.Public.Enums.LicenseManagerStatus.ATTENTION;
                analysisResults.Header.StatusDescription = new OutputState() { Key = OutputStateKey.InvalidData, Message = "Data analysis failed. " + e.Message };
                PluginLogger.Instance().Error("Error analyzing Altium , server " + hostname, e);
            }
            return analysisResults;
        }

        /// <summary>
        /// bravatia reports for some reason that there are more licenses in use of a feature than the total license count. 
        /// By removing the most recent sessions we fix the reporting issue
        /// </summary>
        private void ValidateLicenseUsage(ILicenseManagerFeature feature, DateTime licenseRequestStartTimeUtc, DateTime leaseRequestStartTimeUtc)
        {
            // Runs only when the summed NumOfLicenses of the leases exceeds the in-use count
            // parsed from UserCount; a null lease list makes the lifted comparison false and skips
            // the check.
            if (feature.ActiveLicenses?.Sum((ILicenseInUse al) => al.NumOfLicenses) > feature.NumberOfLicensesInUse)
            {
                // Trimming happens only if at least one lease started at or after the license
                // query began.
                if (feature.ActiveLicenses.Where(usage => usage.LmStartTime >= licenseRequestStartTimeUtc).OrderBy(us => us.LmStartTime).Any())
                {
                    // Example: in-use count 3 and five single-license leases give extraSessions 2,
                    // so the loop removes the two latest-started leases.
                    int extraSessions = feature.ActiveLicenses?.Sum((ILicenseInUse al) => al.NumOfLicenses) - feature.NumberOfLicensesInUse ?? 0;
                    do
                    {
                        // Each pass removes the latest-started lease, whatever its start time, and
                        // subtracts its license count until the excess is used up.
                        ILicenseInUse lastStartedLicense = feature.ActiveLicenses.OrderByDescending(al => al.LmStartTime).First();
                        if (feature.ActiveLicenses.Remove(lastStartedLicense))
                        {
                            PluginLogger.Instance().Info(string.Format("Removing extra session that started after querying licenses {0}. session:[{1}]", licenseRequestStartTimeUtc, lastStartedLicense));
                            extraSessions -= lastStartedLicense.NumOfLicenses;
                        }
                    }
                    while (extraSessions > 0);
                }
            }
        }

        private ILicenseManagerAnalysis ConvertToLicenseManagerAnalysis()
        {
            ILicenseManagerAnalysis analysisResults = new LicenseManagerAnalysis();
            try
            {
                analysisResults.Header.RequestTimeUtc = null;
                analysisResults.Header.Status = BravaTia.Shared.Public.Enums.LicenseManagerStatus.HEALTHY;
                analysisResults.Header.IsFromMaster = true;
                analysisResults.Features = new List<ILicenseManagerFeature>();
                foreach (License license in _altiumMergedOutputData.LicensesResponse.Licenses)
                {
                    ILicenseManagerFeature newFeature = AltiumConverter.ConvertLicense(license);
                    // Leases arrive as a list of lists; they are flattened and only those whose
                    // ParentLicenseId equals this license's Id are attached.
                    foreach (AltiumLicenseLeaseResponse leaseResponse in _altiumMergedOutputData.LeasesList.Leases.SelectMany(l => l.ToList()).Where(lu => lu.ParentLicenseId == license.Id).ToList())
                    {
                        newFeature.ActiveLicenses.Add(AltiumConverter.ConvertLicenseLease(leaseResponse));
                    }

                    ValidateLicenseUsage(newFeature, _altiumMergedOutputData.LicenseRequestStartTimeUtc, _altiumMergedOutputData.LeaseRequestStartTimeUtc);
                    // A feature is only added when no feature of that name exists, so names stay
                    // unique and SingleOrDefault cannot find two; licenses sharing a product name
                    // are combined through Merge.
                    ILicenseManagerFeature existingFeature = analysisResults.Features.SingleOrDefault(f => f.Name == newFeature.Name);
                    if (existingFeature == null)
                    {
                        analysisResults.Features.Add(newFeature);
                    }
                    else
                    {
                        existingFeature.Merge(newFeature);
                    }
                }

                return analysisResults;
            }
            catch (Exception)
            {
                // Rethrown so Analyze's handler sets the ATTENTION status.
                throw;
            }
        }
    }
}
