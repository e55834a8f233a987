/*
 * Turns one serialized Adobe Cloud snapshot into a license-manager analysis. Analyze reads the
 * whole output stream as JSON into MergedOutputData, the same shape
 * LicenseService.GetLicenseOutputData writes. ConvertToLicenseManagerAnalysis then builds one
 * feature per product, with its matching contract and the users holding that product. Per-item
 * mapping is done by AdobeCloudConverter. Any failure ends in a Failed analysis, not an exception.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.AdobeCloud.Models;
using BravaTia.LicenseManager.Plugin.AdobeCloud.JSON;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.AdobeCloud.AdobeCloud
{
    public class AdobeCloudAnalyzer
    {
        private static readonly ILog _logger = PluginLogger.Instance();

        private BravaTia.LicenseManager.Plugin.Execute.LicenseOutput _licenseOutput;

        /// <summary>
        /// The hostname is used only in log messages, and the timezone is not read here. Errors are
        /// caught rather than rethrown, so callers must check Header.Status to detect a failed run.
        /// </summary>
        public ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone, string hostname)
        {
            _logger.Info($"Analyze AdobeCloud message from server {hostname}");

            // Created before the try so that there is still an object to mark Failed. If
            // deserialization or conversion throws, this empty analysis is returned instead of a
            // partial one.
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            try
            {
                _licenseOutput = licenseOutput;
                // ReadToEnd consumes the stream, so a LicenseOutput can be analyzed only once
                // unless its stream is reset.
                MergedOutputData mergedOutputData =
                    JSONHelper.Deserialise<MergedOutputData>(licenseOutput.OutputStream.ReadToEnd());
                analysis = ConvertToLicenseManagerAnalysis(mergedOutputData);
            }
            catch (Exception exc)
            {
                analysis.Header.Status = LicenseManagerStatus.Failed;
                _logger.Error($"Error analyzing AdobeCloud, server {hostname}", exc);
            }
            return analysis;
        }

        private ILicenseManagerAnalysis ConvertToLicenseManagerAnalysis(MergedOutputData outputData)
        {
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            try
            {
                // Header values are fixed for every successful conversion: no request time, status
                // OK, and marked as coming from the master.
                analysis.Header.RequestTimeUtc = null;
                analysis.Header.Status = LicenseManagerStatus.OK;
                analysis.Header.IsFromMaster = true;
                analysis.Features = new List<ILicenseManagerFeature>();
                foreach (ProductJSON product in outputData.Products)
                {
                    // SingleOrDefault yields null when no contract has this id, and it throws if
                    // two contracts share the id. That exception propagates to Analyze and fails
                    // the whole analysis.
                    ContractJSON licenseContract = outputData.Contracts.SingleOrDefault(c => c.id == product.contractId);
                    ILicenseManagerFeature license = AdobeCloudConverter.ConvertLicense(product, licenseContract);
                    // A product's allocation is every user whose products list holds the product's
                    // id. Users with a null products list are skipped by the null-conditional and
                    // "?? false", so each match adds one ActiveLicenses entry.
                    var assignedUsers = outputData.Users.Where(u => u.products?.Any(p => p.id == product.id) ?? false).ToList();
                    assignedUsers.ForEach(userAllocation =>
                    {
                        license.ActiveLicenses.Add(AdobeCloudConverter.ConvertLicenseAllocation(userAllocation));
                    });
                    analysis.Features.Add(license);
                }
                return analysis;
            }
            catch (Exception exc)
            {
                _logger.Error($"Error converting license manager analysis", exc);
                throw exc;
            }
        }
    }
}
