/*
 * Turns the combined output captured from an ArcGIS Online portal into a license manager analysis.
 * Analyze reads the output stream into the purchases, user entitlement and session documents and
 * keeps them in fields. ConvertToLicenseManagerAnalysis then walks every purchased entitlement and
 * builds one feature for each. The server's ShowAllocations setting decides where the in-use
 * entries come from: live sessions or user allocations. A failure during analysis is logged and
 * reported as a Fail status rather than thrown.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.ESRI.Entities;
using BravaTia.LicenseManager.Plugin.Execute;

#endregion

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    /// <summary>
    /// Analyzer of the ESRI LicenseManager
    /// </summary>
    public class ESRIAnalyzer
    {
        private LicenseOutput _licenseOutput;

        /// <summary>
        /// Analyze sets these three documents and ConvertToLicenseManagerAnalysis reads them, so
        /// Analyze must fill them first; ESRILicenseManagerAnalyzer creates a new instance for each
        /// analysis.
        /// </summary>
        private ESRILicensesResponse _licensesResponse;
        private ESRILicensesUsages _usageResponse;
        private ESRIAllSessions _sessionsResponse;


        internal ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, ILicenseManagerConfig config)
        {
            // The host is read outside the try block, so an empty host list throws to the caller
            // instead of giving a Fail status.
            PluginLogger.Instance().Info("Analyze Esri message from server " + config.BaseServer.LMHosts[0].Hostname);

            // Created up front so the catch block has an analysis to mark as failed and return.
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();

            try
            {
                this._licenseOutput = licenseOutput;

                var outputStream = licenseOutput.OutputStream;


                LicenseOutputResponse response = new LicenseOutputResponse();
                // Reads the three-part text that ESRILicenseManagerCommander.ExecuteLicenseCommand
                // joins with ResponseSeparator: purchases, user entitlement pages and sessions.
                response.Deserialize(outputStream);

                _licensesResponse = response.LicensesResponse;
                _usageResponse = response.UsageResponse;
                _sessionsResponse = response.SessionsResponse;


                // A ShowAllocations value of '0' selects session-based usage; any other character
                // selects allocation-based usage.
                analysis = ConvertToLicenseManagerAnalysis(licenseOutput.ExecutionTime, config.BaseServer.ShowAllocations == '0');
            }
            catch (Exception ex)
            {
                analysis.Header.Status = Shared.Public.Enums.LicenseManagerStatus.Fail;
                PluginLogger.Instance().Error("Error analyzing Esri , server " + config.BaseServer.LMHosts[0].Hostname, ex);
            }
            return analysis;

        }

        /// <summary>
        /// Builds one feature for each entitlement of each purchase. The header is marked OK and
        /// from master, with no request time.
        /// </summary>
        private ILicenseManagerAnalysis ConvertToLicenseManagerAnalysis(DateTime executionTime, bool useSessions)
        {
            var licenseManagerAnalysis = new LicenseManagerAnalysis();
            try
            {
                licenseManagerAnalysis.Header.RequestTimeUtc = null;
                licenseManagerAnalysis.Header.Status = Shared.Public.Enums.LicenseManagerStatus.OK;
                licenseManagerAnalysis.Header.IsFromMaster = true;
                licenseManagerAnalysis.Features = new List<ILicenseManagerFeature>();
                foreach (var license in this._licensesResponse.Purchases)
                {
                    foreach (var entitlement in license.Provision.OrgEntitlements.Entitlements)
                    {
                        ILicenseManagerFeature newFeature = ESRIConverter.ConvertLicense(entitlement, license.Provision, "ARCGIS");
                        if (useSessions)
                        {
                            // Session groups are matched on both provision id and entitlement
                            // name, so a user's sessions are added to every feature their
                            // entitlements include.
                            foreach (var sessionsByProvision in this._sessionsResponse.Sessions.Where(x => x.ProvisionId == license.Provision.ItemId && x.Entitlements.Contains(newFeature.Name)))
                            {
                                foreach (var session in sessionsByProvision.Sessions)
                                {
                                    var usage = ESRIConverter.ConvertUsage(session.Created, session.Username, session.SessionName, executionTime, session.SessionId); 
                                    newFeature.ActiveLicenses.Add(usage);
                                }

                            }

                        }
                        else
                        {
                            // Allocation mode adds one held entry for each user whose entitlement
                            // list contains this feature name, and sessions are not consulted.
                            foreach (var usageProvision in this._usageResponse.LicensesUsages.Where(x => x.ProvisionId == license.Provision.ItemId))
                            {
                                foreach (var entitlementCount in usageProvision.UserEntitlements.Where(x => x.Entitlements.Contains(newFeature.Name)))
                                {
                                    newFeature.ActiveLicenses.Add(ESRIConverter.ConvertAllocation(entitlementCount.Username, executionTime));
                                }
                            }
                        }

                        // Replaces the value that ConvertLicense stored as in use. Each converter
                        // entry counts one license, so two matching users give 2, whatever the
                        // purchased quantity.
                        newFeature.NumberOfLicensesInUse = newFeature.ActiveLicenses.Sum(x => x.NumOfLicenses);
                        licenseManagerAnalysis.Features.Add(newFeature);
                    }
                }

                return licenseManagerAnalysis;
            }
            catch (Exception)
            {
                // Rethrown unchanged; Analyze catches it and marks the result as failed.
                throw;
            }
           
        }
    }
}
