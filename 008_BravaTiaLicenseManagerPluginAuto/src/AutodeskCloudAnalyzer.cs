/*
 * Turns a JSON license report, read from a LicenseOutput stream, into an ILicenseManagerAnalysis.
 * Analyze deserializes the stream into MergedOutputData and builds one feature per entitlement
 * pool, using that pool's active subscription and the sessions assigned to it. When legacy
 * contracts are present, it then appends one feature per product line within each contract. The
 * helper methods log errors and rethrow them, so Analyze's handler marks the returned header as
 * failure.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
	public class AutodeskCloudAnalyzer
    {
        private static readonly log4net.ILog _logger = PluginLogger.Instance();
        private LicenseOutput _licenseOutput;

        public ILicenseManagerAnalysis Analyze(LicenseOutput licenseOutput, TimeZoneInfo timezone, string hostname)
        {
            _logger.Info("Analyze AutodeskCloud message from server " + hostname);

            // Created before the try block so that even a failure during deserialization returns
            // an object whose header can be set to failure.
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            try
            {
                this._licenseOutput = licenseOutput;

                // The whole stream is read to its end and deserialized in a single pass.
                MergedOutputData outputData = JSONHelper.Deserialise<MergedOutputData>(licenseOutput.OutputStream.ReadToEnd());

                licenseManagerAnalysis = this.ConvertToLicenseManagerAnalysis(outputData);

                // Legacy features are only built when the list is non-null and non-empty; they are
                // appended after the pool features in the same list.
                if (outputData.LegacyContracts != null && outputData.LegacyContracts.Any())
                {
                    var legacyLicenseManagerAnalysis = this.ConvertToLegacyLicenseManagerAnalysis(outputData);

                    foreach (var legacyContractFeature in legacyLicenseManagerAnalysis.Features)
                    {
                        licenseManagerAnalysis.Features.Add(legacyContractFeature);
                    }
                }
            }
            catch (Exception ex)
            {
                // If the legacy conversion throws after the pool conversion succeeded, the result
                // keeps the pool features but its status is failure; an earlier failure leaves the
                // empty analysis from the top of the method.
                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.failure;
                _logger.Error("Error analyzing AutodeskCloud, server " + hostname, ex);
            }

            return licenseManagerAnalysis;
        }

        private ILicenseManagerAnalysis ConvertToLicenseManagerAnalysis(MergedOutputData outputData)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            try
            {
                licenseManagerAnalysis.Header.RequestTimeUtc = null;
                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.ok;
                licenseManagerAnalysis.Header.IsFromMaster = true;
                licenseManagerAnalysis.Features = new List<ILicenseManagerFeature>();

                foreach (var pool in outputData.Licenses)
                {
                    // May be null when the pool lists no subscriptions or none of them is active;
                    // the converter receives the null as is.
                    Subscription poolSubscription = this.GetCurrentSubscriptionForPool(pool, outputData.Subscriptions);
                    var licenseFeature = AutodeskCloudConverter.ConvertLicense(pool, poolSubscription);

                    // A session listing several pool ids is added as an active license to each of
                    // those pools' features.
                    foreach (var user in outputData.Sessions.Where(l => l.assignedEntitlementPoolIds.Contains(pool.poolId)).ToList())
                    {
                        licenseFeature.ActiveLicenses.Add(AutodeskCloudConverter.ConvertLicenseAllocation(user, pool));
                    }

                    licenseManagerAnalysis.Features.Add(licenseFeature);
                }

                return licenseManagerAnalysis;
            }
            catch (Exception ex)
            {
                _logger.Error("Error converting license manager analysis", ex);
                // Logs and rethrows so that Analyze's catch sets the failure status.
                throw ex;
            }
        }

        private Subscription GetCurrentSubscriptionForPool(EntitlementPool pool, List<Subscription> subscriptions)
        {
            // A pool with no subscription ids returns null without scanning the subscription list.
            if (!pool.subscriptions.Any())
            {
                return null;
            }

            try
            {
                IEnumerable<string> poolSubscriptionsIds = pool.subscriptions.Select(x => x.id);
                // Matching needs both an id listed on the pool and a status exactly equal to
                // "Active". The query is lazy, so Count and FirstOrDefault each run the filter
                // again.
                IEnumerable<Subscription> activeSubscriptionsForPool = subscriptions.Where(x => poolSubscriptionsIds.Contains(x.subscriptionId)
                                                                        && x.subscriptionStatus == "Active");

                // If a pool lists A and B and both are Active, this throws and the whole analysis
                // fails. If A is Active and B is not, A is returned.
                if (activeSubscriptionsForPool.Count() > 1)
                {
                    var errorMessage = "Should be only one active subscription for entitlment pool";
                    _logger.Error(errorMessage + " poolId: " + pool.poolId);
                    throw new Exception(errorMessage);
                }

                return activeSubscriptionsForPool.FirstOrDefault();
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting subscription for pool", ex);
                throw ex;
            }
        }

        private ILicenseManagerAnalysis ConvertToLegacyLicenseManagerAnalysis(MergedOutputData outputData)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = new LicenseManagerAnalysis();

            try
            {
                licenseManagerAnalysis.Header.RequestTimeUtc = null;
                licenseManagerAnalysis.Header.Status = LicenseManagerStatus.ok;
                licenseManagerAnalysis.Header.IsFromMaster = true;
                licenseManagerAnalysis.Features = new List<ILicenseManagerFeature>();

                // Flattens the assets of every legacy contract; this full list is passed to each
                // ConvertLicense call, not just the current contract's assets.
                var allProducts = outputData.LegacyContracts
                    .SelectMany(x => x.listOfContractItem.contractItem)
                    .SelectMany(x => x.listOfAsset.asset)
                    .ToList();

                foreach (var contract in outputData.LegacyContracts)
                {
                    // Each group of this contract's assets, keyed by product line code, becomes
                    // one feature.
                    var groupedProducts = contract.listOfContractItem.contractItem
                        .SelectMany(x => x.listOfAsset.asset)
                        .GroupBy(g => g.assetProduct.productLine.code);

                    foreach (var groupedProd in groupedProducts)
                    {
                        // A user qualifies when one of its contract entries has this contract's
                        // number and lists a product whose line code equals that of the group's
                        // first asset, which is the group key.
                        var users = outputData.LegacyUsers
                            .Where(l => l.contracts.Any(x => x.contractNumber == contract.contractNumber.value
                            && l.contracts.Any(c => x.products.Any(p => p.productLineCode == groupedProd.FirstOrDefault()?.assetProduct?.productLine?.code))))
                            .ToList();

                        // The count of matched users is passed in. A null result drops this
                        // product line, and its users are not added anywhere.
                        var licenseFeature = LegacyAutodeskCloudConverter.ConvertLicense(contract, groupedProd.Key, users.Count, allProducts);

                        if (licenseFeature != null)
                        {
                            foreach (var user in users)
                            {
                                // Each matched user becomes one active license allocation on this
                                // contract's feature.
                                licenseFeature.ActiveLicenses.Add(LegacyAutodeskCloudConverter.ConvertLicenseAllocation(user, contract));
                            }

                            licenseManagerAnalysis.Features.Add(licenseFeature);
                        }
                    }
                }

                return licenseManagerAnalysis;
            }
            catch (Exception ex)
            {
                _logger.Error("Error converting legacy license manager analysis", ex);
                throw ex;
            }
        }
    }
}
