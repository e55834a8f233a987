/*
 * Builds license feature pools from a license manager's analysis output and persists them against
 * the server's stored licenses. ReCalculateLicenses turns each error-free analysis feature into a
 * Feature with procurements. It can then classify pools as packages or components from stored
 * feature descriptions, and it writes each package's component list into its procurements. It then
 * loads current data and persists, dated by the analysis request time. CloseAllLicenses persists
 * an empty pool list, dated by the last successful query time or the given close time. Both
 * methods log and swallow any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using NHibernate;

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;

using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.Licenses
{
    public class OutputLicenseHandler : LicensesHandler
    {
        private ILicenseManagerAnalysis _licenseManagerAnalysis;

        public OutputLicenseHandler(LMHandler handler, ILicenseManagerAnalysis licenseManagerAnalysis, string customerName) : base(handler, customerName)
        {
            _licenseManagerAnalysis = licenseManagerAnalysis;
        }

        public override void CloseAllLicenses(DateTime closeRequestTimeUtc)
        {
            try
            {
                using (new LogStageNamer("CloseAllLicenses"))
                {
                    IList<IFeature> updatedFeaturePools = new List<IFeature>(); //No new feature pools

                    var currentLicenseData = this.LoadLicenseData();
                        // RecentSuccessfulQueryDateUTC is used when set; closeRequestTimeUtc is
                        // only the fallback.
                        PersistLicenses(currentLicenseData, updatedFeaturePools,
                            this._configServer.RecentSuccessfulQueryDateUTC??closeRequestTimeUtc);
                }
            }
            catch (Exception ex)
            {
                _lmLogger.ErrorFormatEx($"Close all licenses from output failed for server:{_configServer.Description}", ex);
            }
        }

        public override void ReCalculateLicenses( bool isLogsOnlyMode=false)
        {
            try
            {
                using (new LogStageNamer("CalculateLicensesFromOutput"))
                {
                    // Nothing is persisted when no analysis was supplied (Create defaults it to
                    // null) or the analysis is marked to be ignored.
                    if (_licenseManagerAnalysis == null)
                    {
                        _lmLogger.Debug("Analysis is NULL - not calculating licenses from output ");
                        return;

                    }
                    else if (_licenseManagerAnalysis.IgnoreAnalysis)
                    {
                        _lmLogger.Debug("Analysis Ignored - no need to calculate licenses from output ");
                        return;
                    }

                    // Pools are built and their package links completed before stored data is
                    // loaded and compared. If the header has no request time, RequestTimeUtc.Value
                    // throws and the catch below logs it, so nothing is persisted.
                    IList<IFeature> updatedFeaturePools = CreateFeaturePools();
                    HandlePackages(updatedFeaturePools);
                    var currentLicenseData = LoadLicenseData();
                    PersistLicenses(currentLicenseData, updatedFeaturePools,
                        this._licenseManagerAnalysis.Header.RequestTimeUtc.Value);

                    _lmLogger.Debug("Calculate Licenses From Output Finished ");
                }
            }
            catch (Exception ex)
            {
                _lmLogger.ErrorFormatEx($"Analyzing of licenses from output failed for server:{_configServer.Description}", ex);
            }
        }


        private IList<IFeature> CreateFeaturePools()
        {
            
            // Features whose ErrorType is anything but None are dropped and never reach the pools.
            return _licenseManagerAnalysis.Features.Where(f => f.ErrorType == FeatureErrorType.None).Select(f => CreateIFeatureFromLicenseManagerFeature(f)).ToList();
        }

        /// <summary>
        /// Works in two phases. When the plugin config allows it, stored descriptions for the
        /// pools' vendors are used to reclassify pools as packages, components or regular features.
        /// The second phase always runs and writes each package's component list into every one of
        /// its procurements.
        /// </summary>
        private void HandlePackages(IList<IFeature> updatedPools)
        {

            if (_parentLmHandler.Plugin.Config.UseBravaTiaToCompletePackageData)
            {
                _lmLogger.Debug("License manager allows package information completion by BravaTia. Calculating...");
                var vendors = updatedPools.Select(up => up.Vendor).Distinct().ToList();
                // With no pools there are no vendors, and the database is not queried.
                if (vendors != null && vendors.Count > 0)
                {
                     using (ISession session = SessionProducer.Instance.OpenSession(_customerName, true))
                     {
                         using (session.BeginTransaction())
                        {
                            var featureDescriptionRepository = new FeatureDescriptionRepository(_customerName);
                            var packagesAndComponentsDescriptions =
                                featureDescriptionRepository.GetPackagesAndComponentsByVendors(
                                    session,
                                    vendors);
                            if (packagesAndComponentsDescriptions != null && packagesAndComponentsDescriptions.Count > 0)
                            {
                                foreach (var feature in updatedPools)
                                {
                                    // Blank versions are looked up as a single space when the DB
                                    // type is Oracle and as an empty string otherwise. For
                                    // example, on Oracle a pool with a null Version matches a
                                    // description whose FeatureVersion is " ".
                                    string versionToLookFor = string.IsNullOrWhiteSpace(feature.Version)
                                                        ? (SessionProducer.Instance.DBType == "Oracle" ? " " : "")
                                                        : feature.Version;

                                    if (feature.FeatureKind != FeatureKind.Package)
                                    {
                                        // SingleOrDefault throws if two descriptions share
                                        // feature, vendor and version. The exception reaches the
                                        // catch in ReCalculateLicenses before anything is
                                        // persisted.
                                        var featureDescr = packagesAndComponentsDescriptions.Where(d => d.Feature == feature.FeatureName &&
                                                                                d.Vendor == feature.Vendor &&
                                                                                d.FeatureVersion == versionToLookFor).SingleOrDefault();
                                        if (featureDescr != null &&
                                            featureDescr.IsPackage == '1')
                                        {
                                            feature.FeatureKind = FeatureKind.Package;
                                        }
                                    }
                                }

                                // Runs after the first pass, so packages found there can serve as
                                // parents. Pools already marked Package or PackageComponent,
                                // including those marked by the analysis output, are skipped.
                                foreach (var feature in updatedPools.Where(f => f.FeatureKind != FeatureKind.Package && f.FeatureKind != FeatureKind.PackageComponent))
                                {
                                    string versionToLookFor = string.IsNullOrWhiteSpace(feature.Version)
                                                        ? (SessionProducer.Instance.DBType == "Oracle" ? " " : "")
                                                        : feature.Version;

                                    var featureDescr = packagesAndComponentsDescriptions.Where(d => d.Feature == feature.FeatureName &&
                                                                 d.Vendor == feature.Vendor &&
                                                                 d.FeatureVersion == versionToLookFor).SingleOrDefault();
                                    if (featureDescr != null && featureDescr.IsPackage == '0')
                                    {
                                        FeatureDescription parentPackage = featureDescr.Package;
                                        // A component description with no parent package makes the
                                        // pool Regular.
                                        if (parentPackage == null)
                                            feature.FeatureKind = FeatureKind.Regular;
                                        else
                                        {
                                            feature.FeatureKind = FeatureKind.PackageComponent;

                                            // The parent is sought among Package pools by name,
                                            // vendor and version, with null and empty versions
                                            // treated as equal. The first match wins; with no
                                            // match the pool falls back to Regular.
                                            var parentPackageFeatures = updatedPools.Where(feat =>
                                                feat.FeatureKind == FeatureKind.Package &&
                                                string.Equals(feat.FeatureName, parentPackage.Feature) &&
                                                string.Equals(feat.Vendor, parentPackage.Vendor) &&
                                                ((string.IsNullOrEmpty(feat.Version) && string.IsNullOrEmpty(parentPackage.FeatureVersion)) ||
                                                 string.Equals(feat.Version, parentPackage.FeatureVersion))).ToList();
                                            if (parentPackageFeatures != null && parentPackageFeatures.Count > 0)
                                                feature.ParentPackageFeature = parentPackageFeatures[0];
                                            else
                                                feature.FeatureKind = FeatureKind.Regular;
                                        }
                                    }
                                }
                            }
                        }
                    }                
                }
            }

            // Runs regardless of the config flag, so components classified by the output itself
            // are listed too. Components are matched through FeatureKeyComparer, not by reference,
            // because ParentPackageFeature may be a separate object built in
            // CreateIFeatureFromLicenseManagerFeature.
            FeatureKeyComparer keyComparer = new FeatureKeyComparer();
            foreach (var package in updatedPools.Where(feat => feat.FeatureKind == FeatureKind.Package))
            {
                var componentFeatures = updatedPools.Where(feat =>
                    feat.FeatureKind == FeatureKind.PackageComponent &&
                    keyComparer.Equals(feat.ParentPackageFeature, package)
                    ).ToList();

                foreach (var proc in package.Procurements)
                {
                    // Every procurement of the package gets the same text: one COMPONENT_FORMAT
                    // entry per component (name, version) joined by Environment.NewLine. With no
                    // components the text is empty.
                    proc.ComponentsInfo = string.Join(Environment.NewLine,
                        componentFeatures.Select(comp => string.Format(LicensePackageComponent.COMPONENT_FORMAT, comp.FeatureName, comp.Version)));
                }
            }
            
        }


        /// <summary>
        /// Copies the output feature's fields and marks CreationSource as Output.
        /// </summary>
        private IFeature CreateIFeatureFromLicenseManagerFeature(ILicenseManagerFeature featureFromOutput)
        {
             var feature = new Feature
            {
                FeatureName = featureFromOutput.Name,
                AdditionalKey = featureFromOutput.AdditionalKey,
                Quantity = featureFromOutput.Quantity,
                LicenseType = featureFromOutput.LicenseType,
                Vendor = featureFromOutput.Vendor,
                VendorString = featureFromOutput.VendorString,
                Version = featureFromOutput.Version,
                FeatureKind = featureFromOutput.FeatureKind,
                DupGroup = featureFromOutput.DupGroup,
                CreationSource = LicenseCreationSource.Output,
                ProductName = featureFromOutput.ProductName,
                RequiresActiveAgent = featureFromOutput.RequiresActiveAgent
            };

            // Without expiration dates, the feature gets one active procurement with the permanent
            // expiration date and the full quantity. Otherwise each date becomes a procurement,
            // judged against the request time: expired if it expires before that time, postUsage
            // if issued after it, else active. For example, at a noon request an entry issued that
            // morning and expiring next week is active. A null on either side makes both
            // comparisons false, giving active.
            feature.Procurements =
            featureFromOutput.ExpirationDates == null
                ? new List<IProcurement>() { new Procurement() { ExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE, Quantity =
                                featureFromOutput.Quantity, Status = ProcurementStatus.active } }
                : featureFromOutput.ExpirationDates.Select<IExpirationDate, IProcurement>(ex =>
                    new Procurement()
                    {
                        ExpirationDate = ex.ExpirationDate,
                        IssuingDate = ex.IssuingDate,
                        Quantity = ex.Quantity,
                        SN = ex.SN,
                        VendorInfo = ex.VendorInfo,
                        Status = ex.ExpirationDate < _licenseManagerAnalysis.Header.RequestTimeUtc
                            ? ProcurementStatus.expired
                            : ex.IssuingDate > _licenseManagerAnalysis.Header.RequestTimeUtc
                                ? ProcurementStatus.postUsage : ProcurementStatus.active
                    }).ToList();

            // The parent is rebuilt recursively as a new Feature, distinct from the pool built for
            // that package, which is why HandlePackages compares by key.
            if (feature.FeatureKind == FeatureKind.PackageComponent && featureFromOutput.ParentPackage != null)
                feature.ParentPackageFeature = CreateIFeatureFromLicenseManagerFeature(featureFromOutput.ParentPackage);

            return feature;
        }

    }
}
