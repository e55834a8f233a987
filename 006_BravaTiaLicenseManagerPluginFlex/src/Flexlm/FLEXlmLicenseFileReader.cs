/*
 * Turns raw FLEXlm license file text into license objects and then into pooled features.
 * ReadMultiple runs Read over each file. Read scans the file line by line, picks a vendor-specific
 * parser from the VENDOR/DAEMON lines, and collects increments and packages. The combined lists
 * then pass, in a fixed order, through supersede removal, package attachment, UPGRADE merging,
 * package expansion and de-duplication. GroupLicensesToLicensePools and
 * GroupLicensesToLicenseLogsOnlyPools turn a license list into features with one procurement per
 * license. Most steps change the lists and license objects passed in rather than returning copies.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Flexlm.Flexlm.MSC;
using BravaTia.LicenseManager.Plugin.Flexlm.Helpers;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    // ReSharper disable once InconsistentNaming
    public class FLEXlmLicenseFileReader : ILicenseFileParser
    {
        /// <summary>
        /// Captures the vendor name after VENDOR or DAEMON: either a word, or a double-quoted name
        /// that may contain spaces and keeps its quotes in the capture. The pattern needs a literal
        /// space after any leading whitespace and is not anchored, so ReadVendor only gives it
        /// lines already known to start with one of the keywords.
        /// </summary>
        private readonly Regex REG_VENDOR = new Regex(@"(VENDOR|DAEMON)\s* (?<vendor>\w+|""[\w\s]*"")");

        /// <summary>
        /// Supplies the vendor list used for finer pooling and is passed to the Rational and MSC
        /// parsers; nothing here checks it for null.
        /// </summary>
        private IParamsCache ParamsCache { get; set; }

        public FLEXlmLicenseFileReader(IParamsCache paramsCache)
        {
            ParamsCache = paramsCache;
        }

        /// <summary>
        /// Parses every non-empty file first and only then runs the cleanup steps on the combined
        /// lists, so supersede rules and UPGRADE lines can act across files. Null or empty input
        /// skips every step and returns an empty list.
        /// </summary>
        public IList<ILicense> ReadMultiple(List<string> fileContents)
        {
            var licenseList = new List<ILicense>();
            var packageList = new List<ILicensePackage>();

            if (fileContents != null && fileContents.Count > 0)
            {
                foreach (var licenseFile in fileContents)
                {
                    if (!string.IsNullOrEmpty(licenseFile))
                    {
                        PluginLogger.Instance().DebugFormat("Analyzing license file: {0}{1}", Environment.NewLine,
                            licenseFile);
                        // Read catches its own errors, so a file that fails midway still
                        // contributes whatever it parsed before the failure.
                        var (featureList, pkgList) = Read(licenseFile);

                        if (featureList != null && featureList.Count > 0)
                        {
                            licenseList.AddRange(featureList);
                        }

                        if (pkgList != null && pkgList.Count > 0)
                        {
                            packageList.AddRange(pkgList);
                        }
                    }
                    else
                    {
                        PluginLogger.Instance().Warn("License text is empty");
                    }
                }
                //Any duplicate packages for which the superseding package is found. this is how FLEXlm handle superseding packages
                RemoveSupersededPackages(packageList);
                //Removed superseded increments. once again this is how flexlm handle superseding increments
                RemoveSupersededIncrements(licenseList);

                // Packages are attached after supersede removal, so only surviving packages and
                // increments are linked. This must happen before ExtractPackageData, which only
                // looks at licenses whose Package is set.
                AttachPackagesToFeatures(licenseList, packageList);
                //will merge Upgrade lines with fitting Increments
                HandleUpgradelines(licenseList);
                //remove the Upgrade lines from the license list
                licenseList.RemoveAll(f => f.Policy == FLEXlmLicensePolicy.licpolicy_upgrade);

                // Runs after the UPGRADE entries are gone, so component licenses without their own
                // version take the already upgraded license version; the new component licenses
                // are appended at the end of the list.
                ExtractPackageData(licenseList);
            }
            else
            {
                PluginLogger.Instance().Debug("Can't find license files");
            }

            // Licenses sharing FeatureName, Version and Signature, such as the same INCREMENT
            // present in two files, collapse to the first one seen; their quantities are not added
            // together.
            if (licenseList.Count > 0)
            {
                //merge identical licenses
                var mergedLicenses = licenseList
                    .Where(l => l.Signature != null).GroupBy(l => new
                    {
                        l.FeatureName,
                        l.Version,
                        l.Signature
                    }).Select(g => g.First()).ToList();

                // Unsigned licenses bypass the merge and are appended after the signed ones, so
                // the returned list puts every signed license before every unsigned one.
                mergedLicenses.AddRange(licenseList.Where(l => l.Signature == null));

                licenseList = mergedLicenses;
            }

            return licenseList;
        }

        /// <summary>
        /// A package with an issue or start date and a non-empty SupersedingList removes every
        /// package named in that list whose IssuingDate is missing or earlier than its own. Any
        /// exception is swallowed, which leaves the list as it stood at that moment.
        /// </summary>
        public void RemoveSupersededPackages(List<ILicensePackage> packages)
        {
            //Any duplicate packages for which the superseding package is found. this is how FLEXlm handle superseding packages
            try
            {
                // The candidates are copied with ToList before removing, so a package removed by
                // an earlier candidate still takes its turn. If a candidate has only a StartDate,
                // its IssuingDate is null and the lifted comparison is false, so it removes only
                // named packages with no IssuingDate.
                packages
                    .Where(package => (package.IssuingDate.HasValue || package.StartDate.HasValue)
                                      && package.SupersedingList != null &&
                                      package.SupersedingList.Length > 0).ToList().ForEach(currPack =>
                    {
                        // For example, if P2 lists P1 and P2 was issued later than P1, P1 is
                        // dropped. A listed package issued on the same day as P2 stays.
                        packages.RemoveAll(package =>
                            currPack.SupersedingList.Contains(package.PackageName) &&
                            (package.IssuingDate == null ||
                             package.IssuingDate < currPack.IssuingDate));
                    });
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Same rule as for packages, matching FeatureName against each license's SupersedingList.
        /// Unlike the package version, exceptions are not caught here and propagate out of
        /// ReadMultiple.
        /// </summary>
        public void RemoveSupersededIncrements(List<ILicense> licenses)
        {
            licenses.Where(license => (license.IssuingDate.HasValue || license.StartDate.HasValue)
                                      && license.SupersedingList != null &&
                                      license.SupersedingList.Length > 0).ToList().ForEach(curLicense =>
            {
                licenses.RemoveAll(license =>
                    curLicense.SupersedingList.Contains(license.FeatureName) &&
                    (license.IssuingDate == null ||
                     license.IssuingDate < curLicense.IssuingDate));
            });
        }

        /// <summary>
        /// Merge packages that exist in both daemon's fine and the vendor file
        /// </summary>
        private List<ILicensePackage> MergePackages(IList<ILicensePackage> licenseFilesPackages)
        {
            var mergedPackages = new List<ILicensePackage>();
            var comparer = new FLEXlmPackageKeyComparer();
            // Groups with FLEXlmPackageKeyComparer; every input must be a FLEXlmPackage or the
            // cast throws. Each group's key is its first package. That package is changed in place
            // to hold the distinct union of the group's components, and the other packages in the
            // group are otherwise dropped.
            foreach (var packageGroup in licenseFilesPackages.GroupBy(p => (FLEXlmPackage) p, comparer))
            {
                var flexlmPackage = packageGroup.Key;
                flexlmPackage.PackageComponents = packageGroup.SelectMany(p => p.PackageComponents).Distinct()
                    .ToList();
                mergedPackages.Add(flexlmPackage);
            }

            return mergedPackages;
        }

        /// <summary>
        /// Merges the packages once, then asks LocatePackageforLicense for a match for each
        /// non-upgrade license. A license with no match keeps whatever Package it already had.
        /// Every license must be a FLEXlmLicense because the foreach casts each one.
        /// </summary>
        public void AttachPackagesToFeatures(List<ILicense> licenseList, IList<ILicensePackage> packagesList)
        {
            var mergedPackages = MergePackages(packagesList);

            foreach (FLEXlmLicense license in licenseList.Where(l => l.Policy != FLEXlmLicensePolicy.licpolicy_upgrade)
                .ToList())
            {


                // A new default parser is created for each license, not the vendor-specific parser
                // chosen in Read, so matching always uses the base FLEXlmLicenseFileParser logic.
                var flexlmParser = new FLEXlmLicenseFileParser();
                var package = flexlmParser.LocatePackageforLicense((FLEXlmLicense) license, mergedPackages);
                if (package != null)
                {
                    license.Package = package;
                }
            }
        }

        /// <summary>
        /// Handles only licenses with an attached package. The ToList snapshot keeps the component
        /// licenses created here out of the loop.
        /// </summary>
        private void ExtractPackageData(List<ILicense> licenseList)
        {
            var featureList = new List<ILicense>();

            foreach (FLEXlmLicense license in licenseList
                .Where(l => (l as FLEXlmLicense).Package != null).ToList())
            {
                var package = license.Package;
                // A suite package stays a single license marked as a package and holding the
                // components. Each component gets the license's quantity, and the license's
                // version when it has none of its own.
                if (package.Suite || package.SuiteReserved)
                {
                    license.IsPackage = true;
                    license.ImportComponents(package.PackageComponents);
                    foreach (var comp in license.PackageComponents)
                    {
                        if (string.IsNullOrEmpty(comp.Version) && !string.IsNullOrEmpty(license.Version))
                        {
                            comp.Version = license.Version;
                        }

                        comp.Quantity = license.Quantity;
                    }
                }
                else
                {
                    // A non-suite package produces one separate license per component, added after
                    // the loop. The package license itself stays in the list.
                    if (package.PackageComponents != null)
                    {
                        foreach (var comp in package.PackageComponents)
                        {
                            // Fields come from the package license, but Quantity is multiplied: 5
                            // package seats with a component quantity of 2 give 10 seats of that
                            // component. Version falls back to the license's version when the
                            // component has none.
                            var compfeature = new FLEXlmLicense()
                            {
                                AssetInfo = license.AssetInfo,
                                ExpirationDate = license.ExpirationDate,
                                FeatureName = comp.ComponentName,
                                HostIDs = license.HostIDs,
                                IsPackage = false,
                                IssuingDate = license.IssuingDate,
                                StartDate = license.StartDate,
                                LicenseType = license.LicenseType,
                                Notice = license.Notice,
                                PackageComponents = null,
                                Policy = license.Policy,
                                Quantity = license.Quantity * comp.Quantity,
                                Supersedes = license.Supersedes,
                                SupersedingList = license.SupersedingList,
                                UserBased = license.UserBased,
                                Vendor = license.Vendor,
                                VendorInfo = license.VendorInfo,
                                VendorString = license.VendorString,
                                Version = string.IsNullOrEmpty(comp.Version) ? license.Version : comp.Version
                            };
                            featureList.Add(compfeature);
                        }
                    }
                }
            }

            if (featureList != null && featureList.Count() > 0)
            {
                licenseList.AddRange(featureList);
            }
        }

        /// <summary>
        /// Applies each UPGRADE entry in list order against the licenses before it. The UPGRADE
        /// entries stay in the list until ReadMultiple removes them by policy.
        /// </summary>
        public void HandleUpgradelines(List<ILicense> licenseList)
        {
            var upgrades = licenseList.Where(l => l.Policy == FLEXlmLicensePolicy.licpolicy_upgrade).ToList();
            upgrades.ForEach(l => HandleUpgradeLine(licenseList, l as FLEXlmUpgrade));
        }

        private void HandleUpgradeLine(List<ILicense> licenseList, FLEXlmUpgrade upgrade)
        {
            // Only entries positioned before the UPGRADE itself are candidates. This index is
            // taken once, before any split inserts a new license.
            var licenseFirstIndex = licenseList.IndexOf(upgrade);
            var upgradeFromVersion = Convert.ToDouble(upgrade.Version);
            var upgradeToVersion = Convert.ToDouble(upgrade.ToVersion);
            // Each pass uses up part of the upgrade's quantity. The loop ends when the quantity
            // reaches 0 or when no further candidate is found.
            while (upgrade.Quantity > 0)
            {
                // Takes the first earlier non-upgrade license that UpgradeMatchesIncrement accepts
                // and whose version lies in [Version, ToVersion). For an upgrade from 1.0 to 2.0,
                // a license at 1.5 qualifies but one at 2.0 does not.
                var licenseToUpgrade =
                    licenseList.GetRange(0, licenseFirstIndex).Where(l => l.Policy != FLEXlmLicensePolicy.licpolicy_upgrade).Where(l =>
                        UpgradeMatchesIncrement(upgrade, l as FLEXlmLicense))
                        .Where(l =>
                        {
                            var licenseVersion = Convert.ToDouble(l.Version);
                            return (licenseVersion >= upgradeFromVersion && licenseVersion < upgradeToVersion);
                        }).FirstOrDefault() as FLEXlmLicense;
                if (licenseToUpgrade == null)
                {
                    PluginLogger.Instance()
                        .InfoFormat("Can't find license to upgrade: {0}. {1} unused upgrade remain", upgrade,
                            upgrade.Quantity);
                    // Any leftover upgrade quantity is only logged. The break is what stops the
                    // loop when nothing matches.
                    break;
                }

                PluginLogger.Instance()
                    .InfoFormat("Found license to upgrade. Name: {0}, vendor: {1}, version: {2} => to version: {3}",
                        licenseToUpgrade.FeatureName, licenseToUpgrade.Vendor, licenseToUpgrade.Version,
                        upgrade.ToVersion);
                // Split case: with 5 seats at 1.0 and an upgrade of 3, the original keeps 2 seats
                // at 1.0. A duplicate with 3 seats at ToVersion is inserted right after it, and
                // the upgrade is used up.
                if (licenseToUpgrade.Quantity > upgrade.Quantity)
                {
                    var remain = licenseToUpgrade.Quantity - upgrade.Quantity;
                    PluginLogger.Instance()
                        .InfoFormat(
                            "Only {0} of the total {1} will be upgraded to version {2}. Rest {3} will remain in version {4}",
                            upgrade.Quantity, licenseToUpgrade.Quantity, upgrade.Version, remain,
                            licenseToUpgrade.Version);

                    var newLicense = licenseToUpgrade.Duplicate();
                    licenseToUpgrade.Quantity = remain;
                    newLicense.Quantity = upgrade.Quantity;
                    newLicense.Version = upgrade.ToVersion;

                    licenseList.Insert(licenseList.IndexOf(licenseToUpgrade) + 1, newLicense);
                    if (licenseToUpgrade.Quantity <= 0)
                    {
                        licenseList.Remove(licenseToUpgrade);
                    }

                    // Zero ends the while loop, since the whole upgrade was consumed by this
                    // split.
                    upgrade.Quantity = 0;
                }
                else
                {
                    // Whole-license case: with 2 seats and an upgrade of 3, the license moves to
                    // ToVersion and 1 upgrade seat remains for the next pass. The license is now
                    // at ToVersion, outside the half-open range, so it cannot be picked again.
                    licenseToUpgrade.Version = upgrade.ToVersion;
                    upgrade.Quantity -= licenseToUpgrade.Quantity;
                }
            }
        }

        /// <summary>
        /// Feature name and vendor must be equal. VendorString, SN, Issuer and Notice on the
        /// upgrade filter only when they are set, and DupGroup only when it is not 0. An UPGRADE
        /// entry never matches another UPGRADE.
        /// </summary>
        private bool UpgradeMatchesIncrement(FLEXlmLicense upgrade, FLEXlmLicense license)
        {
            if (license is FLEXlmUpgrade)
            {
                return false;
            }

            // valid also when both are null
            if (upgrade.FeatureName == license.FeatureName && upgrade.Vendor == license.Vendor &&
                (upgrade.VendorString == null || upgrade.VendorString == license.VendorString) &&
                (upgrade.SN == null || upgrade.SN == license.SN) &&
                (upgrade.Issuer == null || upgrade.Issuer == license.Issuer) &&
                (upgrade.Notice == null || upgrade.Notice == license.Notice) &&
                (upgrade.DupGroup == 0 || upgrade.DupGroup == license.DupGroup))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds one IFeature per pool of licenses sharing feature name, vendor, package flag,
        /// version, host IDs and license type. Each license in the pool adds one procurement
        /// carrying its own terms.
        /// </summary>
        public IList<IFeature> GroupLicensesToLicensePools(IList<ILicense> licenseFilesFeatures)
        {
            var features = new List<IFeature>();
            if (licenseFilesFeatures.Count > 0)
            {
                // Vendor-string pooling only takes effect for vendors that are also in the
                // multi-pool vendor list from the parameter cache.
                string[] vendorsPoolingByVendorString = FLEXlmTools.GetVendorsWithVendorStringPooling();
                List<string> bravatiaLicensedVendorsToMultiplePools =
                    ParamsCache.BravaTiaLicensedVendorsToMultiplePools;
                PluginLogger.Instance().DebugFormat(
                    "Pooling will be done only for these licensed vendors: {0}", bravatiaLicensedVendorsToMultiplePools != null ? string.Join(", ", bravatiaLicensedVendorsToMultiplePools) : "");
                var licensesGroups = licenseFilesFeatures.GroupBy(
                    l =>
                    {
                        // The key is an ExpandoObject so members can be present for some licenses
                        // and absent for others. GetPropertyValue later reads it as a dictionary
                        // to learn which members were part of the key.
                        dynamic groupKey = new ExpandoObject();
                        groupKey.FeatureName = l.FeatureName;
                        groupKey.Vendor = l.Vendor;
                        groupKey.IsPackage = l.IsPackage;
                        groupKey.Version = l.Version;
                        groupKey.HostIDs = l.HostIDs;
                        groupKey.LicenseType = l.LicenseType;
                        // Vendors in the parameter cache list, compared case-insensitively, get
                        // extra key members. Their dup group is stored as Dupping, taking
                        // SuiteDupGroup or, when that is null, DupGroup. VendorString is added too
                        // when the vendor is on the vendor-string pooling list.
                        if (bravatiaLicensedVendorsToMultiplePools != null &&
                            bravatiaLicensedVendorsToMultiplePools.Contains(l.Vendor, StringComparer.OrdinalIgnoreCase))
                        {
                            if (vendorsPoolingByVendorString.Contains(l.Vendor, StringComparer.OrdinalIgnoreCase))
                            {
                                groupKey.VendorString = l.VendorString;
                            }

                            groupKey.Dupping = l.SuiteDupGroup ?? l.DupGroup;
                        }

                        return new DynamicHashWrapper(groupKey);
                    });

                // GroupBy is deferred, so this logging loop and the build loop below each run the
                // grouping over the input again.
                if (PluginLogger.Instance().IsInfoEnabled)
                {
                    foreach (var group in licensesGroups)
                    {
                        PluginLogger.Instance().InfoFormat("\r\nLicense group by: {0}", group.Key);

                        foreach (var feature in group)
                        {
                            PluginLogger.Instance().InfoFormat("  License: {0}, version: {1}, quantity: {2}", feature.FeatureName, feature.Version, feature.Quantity);
                        }

                        PluginLogger.Instance().Info("\r\n=========================================================================================================");
                    }
                }

                foreach (var lgroup in licensesGroups)
                {
                    // The pool takes the smallest SortOrder among its licenses.
                    var sortOrder = lgroup.OrderBy(l => l.SortOrder).First().SortOrder;

                    // BaseQuantity, IsTokenBased and NumOfTokens come from the first license in
                    // the pool. SuiteDupGroup and DupGroup are never key members under those
                    // names, so each is set only when every license in the pool has the same
                    // value.
                    IFeature feature = new Feature
                    {
                        BaseQuantity = lgroup.First().BaseQuantity,

                        SuiteDupGroup = GetPropertyValue<FLEXlmDupGroup?>(lgroup, "SuiteDupGroup"),
                        DupGroup = GetPropertyValue<FLEXlmDupGroup?>(lgroup, "DupGroup"),
                        FeatureName = lgroup.Key.Value.FeatureName,
                        HostIDs = lgroup.Key.Value.HostIDs,
                        IsTokenBased = lgroup.First().IsTokenBased,
                        LicenseType = lgroup.Key.Value.LicenseType,
                        NumOfTokens = lgroup.First().NumOfTokens,
                        SortOrder = sortOrder,
                        Vendor = lgroup.Key.Value.Vendor,
                        VendorString = GetPropertyValue<string>(lgroup, "VendorString"),
                        Version = lgroup.Key.Value.Version,
                        FeatureKind = lgroup.Key.Value.IsPackage ? FeatureKind.Package : FeatureKind.Feature,
                        ParentPackageFeature = null
                    };
                    // all license file's parameters need to be passed also by a procurement
                    foreach (var license in lgroup)
                    {
                        // One procurement per license keeps per-line details such as signature,
                        // dates and quantity within the pooled feature.
                        IProcurement procurement = new FLEXlmProcurement()
                        {
                            AssetInfo = license.AssetInfo,
                            Borrow = license.Borrow,
                            DistInfo = license.DistInfo,
                            ExpirationDate = license.ExpirationDate,
                            Issuer = license.Issuer,
                            IssuingDate = license.IssuingDate,
                            Notice = license.Notice,
                            Overdraft = license.Overdraft,
                            Policy = license.Policy,
                            Quantity = license.Quantity,
                            Sign2 = license.Sign2,
                            Signature = license.Signature,
                            SN = license.SN,
                            StartDate = license.StartDate,
                            SupersedingList = license.SupersedingList,
                            UserInfo = license.UserInfo,
                            VendorInfo = license.VendorInfo,
                            Status = license.Status,
                            PackageComponents = license.PackageComponents
                        };
                        feature.Procurements.Add(procurement);
                    }

                    features.Add(feature);
                }
            }

            return features;
        }

        /// <summary>
        /// Coarser pooling by feature name, vendor and package flag only, so different versions,
        /// host IDs and license types fall into one pool.
        /// </summary>
        public IList<IFeature> GroupLicensesToLicenseLogsOnlyPools(IList<ILicense> licenseFilesFeatures)
        {
            var features = new List<IFeature>();
            if (licenseFilesFeatures.Count > 0)
            {
                var licensesGroups = licenseFilesFeatures.GroupBy(
                    l =>
                    {
                        dynamic groupKey = new ExpandoObject();
                        groupKey.FeatureName = l.FeatureName;
                        groupKey.Vendor = l.Vendor;
                        groupKey.IsPackage = l.IsPackage;
                        return new DynamicHashWrapper(groupKey);
                    });

                if (PluginLogger.Instance().IsInfoEnabled)
                {
                    foreach (var group in licensesGroups)
                    {
                        PluginLogger.Instance().InfoFormat("\r\nLicense group by: {0}", group.Key);

                        foreach (var feature in group)
                        {
                            PluginLogger.Instance().InfoFormat(
                                "  License: {0}, vendor: {1}, quantity: {2}", feature.FeatureName, feature.Vendor, feature.Quantity);
                        }

                        PluginLogger.Instance().Info("\r\n=========================================================================================================");
                    }
                }

                foreach (var lgroup in licensesGroups)
                {
                    // Version, HostIDs, LicenseType and VendorString are not key members here, so
                    // each is set only when all licenses in the pool agree. Licenses at 1.0, 1.0
                    // and 2.0 leave Version null, and disagreeing license types leave the enum's
                    // default. SortOrder and NumOfTokens are not set.
                    IFeature feature = new Feature
                    {
                        BaseQuantity = lgroup.First().BaseQuantity,

                        SuiteDupGroup = GetPropertyValue<FLEXlmDupGroup?>(lgroup, "SuiteDupGroup"),
                        DupGroup = GetPropertyValue<FLEXlmDupGroup?>(lgroup, "DupGroup"),
                        FeatureName = lgroup.Key.Value.FeatureName,
                        HostIDs = GetPropertyValue<string>(lgroup, "HostIDs"),
                        IsTokenBased = lgroup.First().IsTokenBased,
                        LicenseType = GetPropertyValue<LicenseTypes>(lgroup, "LicenseType"),
                        Vendor = lgroup.Key.Value.Vendor,
                        Version = GetPropertyValue<string>(lgroup, "Version"),
                        FeatureKind = lgroup.Key.Value.IsPackage ? FeatureKind.Package : FeatureKind.Feature,
                        ParentPackageFeature = null,
                        VendorString = GetPropertyValue<string>(lgroup, "VendorString")
                    };
                    foreach (var license in lgroup)
                    {
                        IProcurement procurement = new FLEXlmProcurement()
                        {
                            AssetInfo = license.AssetInfo,
                            Borrow = license.Borrow,
                            DistInfo = license.DistInfo,
                            ExpirationDate = license.ExpirationDate,
                            Issuer = license.Issuer,
                            IssuingDate = license.IssuingDate,
                            Notice = license.Notice,
                            Overdraft = license.Overdraft,
                            Policy = license.Policy,
                            Quantity = license.Quantity,
                            Sign2 = license.Sign2,
                            Signature = license.Signature,
                            SN = license.SN,
                            StartDate = license.StartDate,
                            SupersedingList = license.SupersedingList,
                            UserInfo = license.UserInfo,
                            VendorInfo = license.VendorInfo,
                            Status = license.Status,
                            PackageComponents = license.PackageComponents
                        };
                        feature.Procurements.Add(procurement);
                    }

                    features.Add(feature);
                }
            }

            return features;
        }

        /// <summary>
        /// A grouping key member wins. Otherwise the named property is read by reflection from
        /// every license and used only if all values are equal under object.Equals. Otherwise
        /// default(T) is returned. Non-null values are converted with Convert.ChangeType.
        /// </summary>
        private T GetPropertyValue<T>(IGrouping<DynamicHashWrapper, ILicense> lgroup, string propertyName)
        {
            T retVal = default(T);
            // ExpandoObject implements IDictionary<string, object>, whose keys are exactly the
            // members the key selector assigned.
            var keyAsDict = (lgroup.Key.Value as IDictionary<string, object>);
            if (keyAsDict.Keys.Contains(propertyName))
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (key for grouping): [{3}]", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName, keyAsDict[propertyName]);
                if (keyAsDict[propertyName] != null)
                {
                    System.Type t = typeof(T);
                    // Convert.ChangeType cannot target a Nullable type, so the conversion uses the
                    // underlying type and the result is boxed back into T.
                    t = Nullable.GetUnderlyingType(t) ?? t;
                    retVal = (T)Convert.ChangeType(keyAsDict[propertyName], t);
                }
            }
            else if (lgroup.Select(l => l.GetType().GetProperty(propertyName).GetValue(l)).Distinct().Count() == 1)
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (not grouping key but has unique value): [{3}]", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName, lgroup.First().GetType().GetProperty(propertyName).GetValue(lgroup.First(), null));
                var val = lgroup.First().GetType().GetProperty(propertyName).GetValue(lgroup.First());
                if (val != null)
                {
                    System.Type t = typeof(T);
                    t = Nullable.GetUnderlyingType(t) ?? t;
                    retVal = (T)Convert.ChangeType(val, t);
                }
            }
            else
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (not grouping key and has different values): NO VALUE", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName);
            }
            return retVal;
        }

        /// <summary>
        /// Returns the value as a string via Convert.ToString, and a key member wins here too.
        /// Otherwise it returns the named property of the first license when all licenses in the
        /// group share the same VendorString, and null if they do not. Calls that pass a type
        /// argument resolve to the generic overload instead.
        /// </summary>
        private string GetPropertyValue(IGrouping<DynamicHashWrapper, ILicense> lgroup, string propertyName)
        {
            string retVal = null;
            var keyAsDict = (lgroup.Key.Value as IDictionary<string, object>);
            if (keyAsDict.Keys.Contains(propertyName))
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (key for grouping): [{3}]", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName, keyAsDict[propertyName]);
                retVal = Convert.ToString(keyAsDict[propertyName]);
            }
            else if (lgroup.Select(l => l.VendorString).Distinct().Count() == 1)
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (not grouping key but has unique value): [{3}]", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName, lgroup.First().GetType().GetProperty(propertyName).GetValue(lgroup.First(), null));
                retVal = Convert.ToString(lgroup.First().GetType().GetProperty(propertyName).GetValue(lgroup.First(), null));
            }
            else
            {
                PluginLogger.Instance().InfoFormat("Feature name: [{0}] Vendor: [{1}] {2} (not grouping key and has different values): NO VALUE", lgroup.Key.Value.FeatureName, lgroup.Key.Value.Vendor, propertyName);
            }
            return retVal;
        }

        /// <summary>
        /// Scans one file line by line after trimming, using case-sensitive prefix checks. This
        /// loop ignores every line other than VENDOR, DAEMON, INCREMENT, FEATURE, PACKAGE and
        /// UPGRADE.
        /// </summary>
        public (List<ILicense> featureList, IList<ILicensePackage> pkgList) Read(string licenseFileContent)
        {
            var featureList = new List<ILicense>();
            IList<ILicensePackage> pkgList = new List<ILicensePackage>();
            try
            {
                // Entries that come before any VENDOR or DAEMON line are read with this default
                // parser.
                FLEXlmLicenseFileParser parser = new FLEXlmLicenseFileParser();

                string line;

                // While vendorBlock is true, VENDOR/DAEMON names are being collected. The first
                // entry line after them closes the block and picks the parser. A later VENDOR line
                // starts a fresh list, and later a fresh parser.
                var vendorBlock = false;
                List<string> vendors = null;

                using (var reader = new System.IO.StringReader(licenseFileContent))
                {
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();

                        if (line.StartsWith("VENDOR") || line.StartsWith("DAEMON"))
                        {
                            if (!vendorBlock)
                            {
                                vendorBlock = true;
                                vendors = new List<string>();
                            }

                            string vendor = ReadVendor(line);
                            // A line the regex cannot parse adds null to the list.
                            vendors.Add(vendor);
                        }
                        else if (line.StartsWith("INCREMENT") || line.StartsWith("FEATURE") || line.StartsWith("PACKAGE") ||
                                 line.StartsWith("UPGRADE"))
                        {
                            if (vendorBlock)
                            {
                                parser = CreateParser(vendors);
                                vendorBlock = false;
                            }

                            if (line.StartsWith("INCREMENT") || line.StartsWith("FEATURE") ||
                                line.StartsWith("UPGRADE"))
                            {
                                // The parser receives the reader as well as the line, so it may
                                // read further lines for the entry. The outer loop then continues
                                // from wherever the reader stands.
                                var feature = parser.ReadIncrement(line, reader);
                                if (feature != null)
                                {
                                    // HandleAddLicense decides how the parsed entry is added to
                                    // featureList.
                                    parser.HandleAddLicense(featureList, feature);
                                }
                            }
                            else if (line.StartsWith("PACKAGE"))
                            {
                                var package = parser.ReadPackage(line, reader);
                                if (package != null)
                                {
                                    pkgList.Add(package);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged and the lists built up to that point are returned.
                PluginLogger.Instance().Error("Error reading flexlm license file", e);
            }

            return (featureList, pkgList);
        }

        /// <summary>
        /// For example, "VENDOR ibmratl" yields ibmratl. A non-matching line yields null after an
        /// error log.
        /// </summary>
        private string ReadVendor(string vendorLine)
        {
            string vendorName = null;
            try
            {
                Match match = REG_VENDOR.Match(vendorLine);


                if (match.Success)
                {
                    vendorName = match.Groups["vendor"].Value;
                }
                else
                {
                    PluginLogger.Instance().ErrorFormat("Unable to parse VENDOR line: {0}", vendorLine);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error parsing VENDOR line: " + vendorLine, e);
            }


            PluginLogger.Instance()
                .InfoFormat("Extracting vendor name from line: [{0}]. Result: {1}", vendorLine, vendorName);

            return vendorName;
        }

        /// <summary>
        /// Uses exact, case-sensitive name matches. ibmratl is checked first, so a block naming
        /// both ibmratl and MSC gets the Rational parser.
        /// </summary>
        private FLEXlmLicenseFileParser CreateParser(List<string> vendors)
        {
            if (vendors.Contains("ibmratl"))
            {
                PluginLogger.Instance().Info("Creating Rational License File Parser");
                return new RationalLicenseFileParser(ParamsCache);
            }
            else if (vendors.Contains("MSC"))
            {
                PluginLogger.Instance().Info("Creating MSC License File Parser");
                return new MSCLicenseFileParser(ParamsCache);
            }
            else
            {
                PluginLogger.Instance().Info("Creating FLEXlm License File Parser");
                return new FLEXlmLicenseFileParser();
            }
        }

        /// <summary>
        /// Uses a substring test on a single name, so any vendor name containing ibmratl selects
        /// the Rational parser; this overload has no MSC case.
        /// </summary>
        private FLEXlmLicenseFileParser CreateParser(string vendor)
        {
            if (vendor.Contains("ibmratl"))
            {
                return new RationalLicenseFileParser(ParamsCache);
            }

            return new FLEXlmLicenseFileParser();
        }

        /// <summary>
        /// Header parsing is handed to FlexLicenseFileHeader over all file contents at once.
        /// </summary>
        public ILicenseFileHeader ReadHeader(List<string> fileContent)
        {
            FlexLicenseFileHeader header = new FlexLicenseFileHeader();
            header.Read(fileContent);
            return header;
        }
    }
}
