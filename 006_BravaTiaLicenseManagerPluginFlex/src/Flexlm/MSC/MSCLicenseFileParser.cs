/*
 * Adapts FLEXlm license file parsing to MSC token licensing, where one main token package is
 * shared by many component features. Vendor strings and main-feature increments record the main
 * token name in the shared IParamsCache, which the MSC analyzers also read. Plain and package
 * licenses are added normally. Token-based components are attached to the main token package
 * already in the list, so that package must be added first or the component is only logged.
 */
using BravaTia.LicenseManager.Plugin.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC
{
    public class MSCLicenseFileParser : FLEXlmLicenseFileParser
    {
        public const string VENDOR = "MSC";
        public static string MSC_MainTokenFeatureUserInfo = "MSC_MainToken";
        public static List<string> MAIN_FEATURES = new List<string>() { "MSCONE", "CAMPUS" };

        private IParamsCache ParamsCache { get; set; }

        /// <summary>
        /// Constructor to enable injection
        /// </summary>
        /// <param name="paramsCache"></param>
        public MSCLicenseFileParser(IParamsCache paramsCache)
        {
            ParamsCache = paramsCache;
        }

        /// <summary>
        /// Example: "GROUP:MSCONE,BLV:25" gives MainToken "MSCONE" and Token "25"; the greedy
        /// MainToken group runs to the last comma that still has BLV: after it.
        /// </summary>
        private static string vendorStringPattern = @"GROUP:(?<MainToken>.*),.*BLV:(?<Token>\d*).*";
        /// <summary>
        /// Fallback for vendor strings with GROUP: but no BLV: value; it needs a comma, then at
        /// least one character, then an R.
        /// </summary>
        private static string otherVendorStringPattern = @"GROUP:(?<MainToken>.*),.*.R"; //if it doesn't have "BLV:1234" in Vendor String, we will assume it takes 1 token only.

        public override void ReadVendorString(FLEXlmLicense result, string vendorString)
        {
            if (Regex.IsMatch(vendorString, vendorStringPattern))
            {
                var match = Regex.Match(vendorString, vendorStringPattern);
                var tokens = match.Groups["Token"].Value;
                // Only the first vendor string seen sets the name here, though SetMainTokenFeature
                // can still overwrite it later.
                if (string.IsNullOrEmpty(ParamsCache.MainTokenName))
                {
                    var MainToken = match.Groups["MainToken"].Value;
                    ParamsCache.MainTokenName = MainToken;
                }

                int numOfTokens = 0;
                // Token is \d*, so it may be empty; TryParse then fails and the license stays not
                // token based, while the main token name is still recorded.
                if (int.TryParse(tokens, out numOfTokens))
                {
                    result.NumOfTokens = numOfTokens;
                    result.IsTokenBased = true;
                }
            }
            else if (Regex.IsMatch(vendorString, otherVendorStringPattern))
            {
                var match = Regex.Match(vendorString, otherVendorStringPattern);
                if (string.IsNullOrEmpty(ParamsCache.MainTokenName))
                {
                    var MainToken = match.Groups["MainToken"].Value;
                    ParamsCache.MainTokenName = MainToken;
                }

                // Without a BLV: count the feature is treated as costing one token.
                result.NumOfTokens = 1;
                result.IsTokenBased = true;
            }
        }

        public override void ReadUserInfo(FLEXlmLicense result, string userInfo)
        {
            base.ReadUserInfo(result, userInfo);
            // User info containing MSC_MainToken marks this feature as the main token package,
            // whatever its name.
            if (userInfo.Contains(MSC_MainTokenFeatureUserInfo))
            {
                SetMainTokenFeature(result);
            }
        }

        protected override void AfterReadIncrement(FLEXlmLicense result)
        {
            // MSCONE and CAMPUS increments are always treated as the main token package, and are
            // flagged before the base step runs.
            if (MAIN_FEATURES.Contains(result.FeatureName))
            {
                SetMainTokenFeature(result);
            }
            base.AfterReadIncrement(result);
        }

        private void SetMainTokenFeature(FLEXlmLicense feature)
        {
            feature.IsPackage = true;
            feature.IsTokenBased = true;
            // Overwrites any name taken from a vendor string, so the most recent main feature
            // decides which package later components attach to.
            ParamsCache.MainTokenName = feature.FeatureName;
        }

        protected internal override void HandleAddLicense(IList<ILicense> licenseList, ILicense lic)
        {
            // For a repeated feature name the latest vendor replaces the earlier mapping.
            if (!lic.IsTokenBased || lic.IsPackage)
            {
                if (!ParamsCache.FeatureVendor.ContainsKey(lic.FeatureName))
                    ParamsCache.FeatureVendor.Add(lic.FeatureName, lic.Vendor);
                else
                    ParamsCache.FeatureVendor[lic.FeatureName] = lic.Vendor;
                base.HandleAddLicense(licenseList, lic);
                return;
            }

            var MainToolPackagesList = licenseList.Where(l => l.FeatureName.Equals(ParamsCache.MainTokenName) && l.IsTokenBased && l.IsPackage).ToList();
            if (MainToolPackagesList != null && MainToolPackagesList.Count > 0)
            {
                var MainToolPackage = MainToolPackagesList[0];
                if (MainToolPackagesList.Count > 1) //more than 1 package with the same name, lets find the right one by the expiration date (if we look at this as uniq friendly feature key we should also look for the version )
                {
                    // Several packages share the main token name, so the one whose expiration date
                    // matches the component is chosen, else the first.
                    MainToolPackage = MainToolPackagesList.Where(p => p.ExpirationDate.Equals(lic.ExpirationDate)).FirstOrDefault();
                    if (MainToolPackage == null)
                    {
                        PluginLogger.Instance().WarnFormat("Can't find Main-Token Package matched by expiration-date for license: {0}, using first result", lic);
                        MainToolPackage = MainToolPackagesList[0];
                    }
                }

                // A missing token count becomes 0; version and quantity come from the package, not
                // the component.
                var component = new LicensePackageComponent() { ComponentName = lic.FeatureName, NumOfTokens = lic.NumOfTokens ?? 0, Version = MainToolPackage.Version, Quantity = MainToolPackage.Quantity };
                if (MainToolPackage.PackageComponents == null)
                    MainToolPackage.PackageComponents = new List<ILicensePackageComponent>();

                //check if already exists
                if (MainToolPackage.PackageComponents.Where(c => c.ComponentName.Equals(component.ComponentName) && c.NumOfTokens == component.NumOfTokens).FirstOrDefault() == null)
                    MainToolPackage.PackageComponents.Add(component);
                else
                    PluginLogger.Instance().DebugFormat("Token component name:{0} with cost:{1} already exists, not adding another component", component.ComponentName, component.NumOfTokens);

            }
            else
            {
                // The component is then not added anywhere and gets no feature-vendor entry.
                PluginLogger.Instance().WarnFormat("Could not find Main-Token Package for license: {0}", lic);
            }
        }
    }
}
