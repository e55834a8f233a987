/*
 * Converts legacy Autodesk Cloud contracts and users into plugin features and usage records,
 * reusing the vendor name from AutodeskCloudConverter. ConvertLicense gathers a contract's assets
 * for one product line and sums their seats. It also derives the license type and a shared
 * expiration date, and classifies the result as a package or a feature. When a parent package is
 * named, it recurses to attach that package. Legacy dates arrive as millisecond Unix timestamps
 * rather than calendar strings, and each step logs and rethrows its exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using Enums = BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    public class LegacyAutodeskCloudConverter : AutodeskCloudConverter
    {
        private new static  readonly ILog _logger = PluginLogger.Instance();

        public static ILicenseManagerFeature ConvertLicense(LegacyContract contract, string code, int numberOfLicensesInUse, List<Asset> allContractAssets)
        {
            ILicenseManagerFeature licFeature = new LicenseManagerFeature();
            
            try
            {
                // Assets from every contract item are flattened and filtered to the requested
                // product line code, dropping those with status "UPG"; if none remain, the method
                // returns null instead of a feature.
                var contractItems = contract.listOfContractItem.contractItem.SelectMany(x => x.listOfAsset.asset
                              .Where(p => p.assetProduct.productLine.code == code && p.status != "UPG")).ToList();
              
                if (!contractItems.Any())
                {
                    return null;
                }
               

                // Version, name and product name are taken from the first matching asset only, and
                // the contract number goes into AdditionalKey.
                licFeature.Version = contractItems.FirstOrDefault()?.assetProduct?.release?.value;
                licFeature.Name = contractItems.FirstOrDefault()?.assetProduct.productLine.code;
                licFeature.AdditionalKey = contract.contractNumber.value;
                licFeature.ProductName = contractItems.FirstOrDefault()?.assetProduct?.productLine?.value;
                licFeature.Vendor = _vendor;
                // Quantity adds seats across all matching assets, so assets with 3 and 2 seats
                // give 5.
                licFeature.Quantity = contractItems.Sum(x => x.seats);
                licFeature.LicenseType = ParseLicenseType(contractItems);
                licFeature.NumberOfLicensesInUse = numberOfLicensesInUse;
              
                licFeature.ExpirationDates = GetExpirationDatesForContract(contractItems, licFeature.Quantity);

                // The result counts as a package when any asset in the whole contract names the
                // first matching asset as its parent entitlement.
                if (allContractAssets.Any(x => x.parentEntitlementNumber == contractItems.FirstOrDefault()?.assetNumber))
                {
                    licFeature.FeatureKind = FeatureKind.Package;
                }
                else
                {
                    licFeature.FeatureKind = FeatureKind.Feature;
                    // Otherwise, the first matching asset that names a parent supplies the parent
                    // entitlement number. That parent asset is looked up among all contract assets
                    // (First throws if it is absent) and converted by this same method with zero
                    // licenses in use, becoming ParentPackage.
                    var parentPackageEntNumber = contractItems.FirstOrDefault(x => x.parentEntitlementNumber != null)?.parentEntitlementNumber;
                    if (parentPackageEntNumber != null)
                    {
                        var parentProductLineCode = allContractAssets.First(x => x.assetNumber == parentPackageEntNumber).assetProduct.productLine.code;
                        licFeature.ParentPackage = ConvertLicense(contract, parentProductLineCode, 0, allContractAssets);
                    }
                }

            }
            catch (Exception e)
            {
                _logger.Error("Error converting Autodesk cloud legacy contract", e);
                throw;
            }

            return licFeature;
        }

        public static ILicenseInUse ConvertLicenseAllocation(LegacyUser user, LegacyContract contract)
        {
            ILicenseInUse licUsage = new LicenseUsage();

            try
            {
                licUsage.NumOfLicenses = 1;
                var userName = user.firstName + " " + user.lastName;
                licUsage.LicenseUser = new Common.User(userName);
                licUsage.WorkstationName = userName;

            }
            catch (Exception e)
            {
                _logger.Error("Error converting Autodesk cloud allocation to license in use", e);
                throw;
            }

            return licUsage;
        }

        protected static DateTime ParseDate(string dateToParseString)
        {
            try
            {
                // The string is read as milliseconds since the Unix epoch, so "1500" gives a time
                // 1.5 seconds after the epoch in UTC; conversion failures are logged and rethrown.
                double date = Convert.ToDouble(dateToParseString);
                DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                dt = dt.AddSeconds(date / 1000);
                return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
            }
            catch (Exception e)
            {
                _logger.Error("Error parsing the datetime: " + dateToParseString ?? "", e);
                throw;
            }
        }
        private static List<IExpirationDate > GetExpirationDatesForContract(List<Asset> contractItems, int quantity)
        {
            try
            {
                if (!IsPackageSubscriptionDatesMatch(contractItems))
                {
                    return null;  // if some of the features will have different subscirption date - we cant show the expiration date to the user.
                }
                // Once all dates agree, the first asset's start date, actual end date and SKU
                // stand for the whole group; the end loses one second, so an end of "5000" (5 s)
                // yields an expiration at 4 s.
                var last = contractItems.First();

                var startTime = ParseDate(last.subscriptionStartDate);
                var endTime = ParseDate(last.subscriptionActualEndDate);
                endTime = endTime.AddSeconds(-1);
                var res = new FeatureExpirationDate()
                {
                    ExpirationDate = endTime,
                    Quantity = quantity,
                    IssuingDate = startTime,
                    SN = last.assetProduct.sku
                    
                };
                return new List<IExpirationDate>{res};
            }
            catch (Exception e)
            {
                _logger.Error("Error getting expiration dates for subscription: " + contractItems.FirstOrDefault()?.assetProduct.sku, e);
                throw;
            }
        }

        private static bool IsPackageSubscriptionDatesMatch(List<Asset> contractItems)
        {
            try
            {
                // Every asset is compared against every other on start, actual end and end date;
                // any difference returns false, and an empty list returns true.
                foreach (var contractItem in contractItems)
                {
                    if (contractItems.Any(x => x.subscriptionStartDate != contractItem.subscriptionStartDate))
                        return false;
                    if (contractItems.Any(x => x.subscriptionActualEndDate != contractItem.subscriptionActualEndDate))
                        return false;
                    if (contractItems.Any(x => x.subscriptionEndDate != contractItem.subscriptionEndDate))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.Error("Failed to compare subscription dates", e);
                throw;
            }
        }
        private static Enums.LicenseTypes ParseLicenseType(List<Asset> contractAssets)
        {
            try
            {
                // Deployment values are deduplicated, and more than one value is only logged; the
                // first distinct value decides, with "S" giving single-user access, "N" network,
                // and anything else Token.
                var licenseTypes= contractAssets.Select(x => x.assetProduct.deployment.value).Distinct().ToList();
                if (licenseTypes.Count() > 1)
                {
                    _logger.Error("Found more then one deployment types. Lincese types found:" + string.Join(", ", licenseTypes) +
                                  ". Sku codes: " + string.Join(", ", contractAssets.Select(x => x.assetProduct.sku)));
                }

                // ConvertLicense returns early when no assets match, so on that path the list here
                // is never empty and First does not throw.
                var licenseType= licenseTypes.First();
                switch (licenseType)
                {
                    case "S":
                    return Enums.LicenseTypes.SingleUserAccess;
                        case "N":
                            return Enums.LicenseTypes.Network;
                        default:
                    return Enums.LicenseTypes.Token;
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to parse license type for {String.Join(", ",contractAssets.Select(x => x.assetProduct.sku))}", e);
                throw;
            }
        }
    }
}
