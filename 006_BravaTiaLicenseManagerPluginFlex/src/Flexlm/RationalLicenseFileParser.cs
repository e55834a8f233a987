/*
 * Adapts FLEXlm license-file parsing to Rational token licensing. ReadVendorInfo marks the main
 * token feature as a token package and stores its name as MainTokenName in the IParamsCache.
 * ReadVendorString then marks features whose vendor string mentions that name as token based and
 * reads their token cost. HandleAddLicense adds ordinary licenses and the main token package to
 * the list, recording each feature's vendor in FeatureVendor, but turns other token-based licenses
 * into components of the main token package, so that package must be added before the features
 * that refer to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class RationalLicenseFileParser : FLEXlmLicenseFileParser
    {
        public const string Vendor = "ibmratl";
        private IParamsCache ParamsCache { get; set; }


        public RationalLicenseFileParser(IParamsCache paramsCache) : base()
        {
            ParamsCache = paramsCache;
        }

        public override void ReadVendorString(FLEXlmLicense result, string vendorString)
        {
            // Ordinal, case-sensitive search that needs MainTokenName already set; a null name or
            // vendor string throws.
            if (!vendorString.Contains(this.ParamsCache.MainTokenName))
            {
                return;
            }

            string[] parts = vendorString.Split(",".ToCharArray());
            // Split never returns null, so only the exact count of five comma-separated fields
            // matters.
            if (parts == null || parts.Length != 5)
            {
                return;
            }

            result.IsTokenBased = true;
            int numOfTokens;
            // The token cost is the fifth field up to its first colon, so "...,10:x" gives 10; if
            // that fails, the license stays marked token based and NumOfTokens is left as it was.
            if (int.TryParse(parts[4].Split(":".ToCharArray())[0], out numOfTokens))
            {
                result.NumOfTokens = numOfTokens;
            }
        }

        public override void ReadVendorInfo(FLEXlmLicense result, string vendorInfo)
        {
            if (vendorInfo.Contains("Rational Main Token Feature"))
            {
                result.IsTokenBased = true;
                result.IsPackage = true;
                // A blank feature name leaves the cached MainTokenName unchanged.
                if (!string.IsNullOrWhiteSpace(result.FeatureName))
                {
                    this.ParamsCache.MainTokenName = result.FeatureName;
                }
            }
        }

        /// <summary>
        /// Overridden to check if this is token based license and if so 
        /// to not try to find a package for it  
        /// </summary>
        /// <param name="lic"></param>
        /// <param name="packagesList"></param>
        /// <returns></returns>
        public override ILicensePackage LocatePackageforLicense(ILicense lic, IList<ILicensePackage> packagesList)
        {
            // Token-based licenses get no package here; HandleAddLicense attaches them to the main
            // token package instead.
            if (lic.IsTokenBased == true)
            {
                return null;
            }
            return base.LocatePackageforLicense(lic, packagesList);
        }

        protected internal override void HandleAddLicense(IList<ILicense> licenseList, ILicense lic)
        {
            if ((lic.IsTokenBased == false) || (lic.IsPackage == true))
            {
                // Add or overwrite, so when a feature appears more than once the vendor of the
                // last one added wins.
                if (!ParamsCache.FeatureVendor.ContainsKey(lic.FeatureName))
                {
                    ParamsCache.FeatureVendor.Add(lic.FeatureName, lic.Vendor);
                }
                else
                {
                    ParamsCache.FeatureVendor[lic.FeatureName] = lic.Vendor;
                }
                base.HandleAddLicense(licenseList, lic);
            }
            else
            {
                // Matches the cached name exactly and only among licenses already in licenseList.
                var mainTokenPackages = 
                    licenseList.Where(l => l.FeatureName.Equals(this.ParamsCache.MainTokenName) && 
                                           l.IsTokenBased == true && l.IsPackage == true).ToList();
                if (mainTokenPackages != null && mainTokenPackages.Count > 0)
                {
                    var mainTokenPackage = mainTokenPackages[0];
                    // With several main token packages, the one with the same expiration date is
                    // chosen, falling back to the first.
                    if (mainTokenPackages.Count > 1)
                    {
                        //search for package with corresponding expiration date
                        mainTokenPackage =
                            mainTokenPackages.Where(p => p.ExpirationDate.Equals(lic.ExpirationDate)).FirstOrDefault();
                        if (mainTokenPackage == null)
                        {
                            PluginLogger.Instance()
                                .WarnFormat(
                                    "Can't find Main-Token Package matched by expiration-date for license: {0}, using first result",
                                    lic);
                            mainTokenPackage = mainTokenPackages[0];
                        }
                    }

                    // Version and quantity come from the package; a missing token cost becomes 0.
                    var component = new LicensePackageComponent()
                    {
                        ComponentName = lic.FeatureName,
                        Version = mainTokenPackage.Version,
                        NumOfTokens = lic.NumOfTokens ?? 0,
                        Quantity = mainTokenPackage.Quantity
                    };
                    if (mainTokenPackage.PackageComponents == null)
                    {
                        mainTokenPackage.PackageComponents = new List<ILicensePackageComponent>();
                    }
                    // Name plus cost is the duplicate key, so the same feature at two different
                    // costs yields two components.
                    var packageComponent = mainTokenPackage.PackageComponents
                                                           .Where(c => c.ComponentName.Equals(component.ComponentName) &&
                                                                   c.NumOfTokens.Equals(component.NumOfTokens)).FirstOrDefault();
                    if (packageComponent == null)
                    {
                        mainTokenPackage.PackageComponents.Add(component);
                    }
                    else
                    {
                        PluginLogger.Instance().DebugFormat(
                            "Token component name:{0} with cost:{1} already exists, not adding another component", component.ComponentName, component.NumOfTokens);
                    }
                }
                else
                {
                    // Without a main token package the license is not added anywhere; only this
                    // warning records it.
                    PluginLogger.Instance()
                        .WarnFormat(
                            "Could not find Main-Token Package for license: {0}", lic);
                }
            }
        }
    }
}
