/*
 * Turns a stored License row into a Feature the license-manager layer can use, keeping the row's
 * ID. Init copies the row's scalar fields and works out the duplicate-grouping rule and the kind
 * of feature. Only procurements with no end date are kept. After Init, the constructor handles
 * components. A component takes clones of its parent package's procurements instead of its own, so
 * the caller must first build the package features and pass them in.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using System;
using System.Linq;
using System.Collections.Generic;

namespace BravaTia.Server.Logic.Licenses
{
    public class PersistedFeature: Feature, ICloneable
    {

        /// <summary>
        /// Fills every inherited property from the row. The public constructor calls it before it
        /// resolves any parent package.
        /// </summary>
        private void Init(License lic)
        {
            Id = lic.ID;
            BaseQuantity = lic.BaseQuantity;

            // A query-created license keeps its stored DupGroup only when that group was set
            // manually. Every other license falls back to grouping by upper-case name and vendor.
            if (lic.CreationSource == Shared.Public.Enums.LicenseCreationSource.Query &&
                lic.DupGroupSource == Shared.Public.Enums.CheckoutPolicySource.Manual)
                DupGroup = lic.DupGroup;
            else
                // Enable the Feature from query always show 
                DupGroup = Shared.Public.Enums.FLEXlmDupGroup.UPPER_CASE_NAME_AND_VENDOR;

            FeatureName = lic.Name;
            HostIDs = lic.HostIDs;
            IsTokenBased = lic.IsTokenBased == 'T';
            LicenseType = lic.LicenseType;
            NumOfTokens = lic.NumOfTokens;
            Quantity = lic.Quantity;
            SortOrder = lic.SortOrder;
            Vendor = lic.Vendor;
            VendorString = lic.VendorString;
            Version = lic.Version;
            AdditionalKey = lic.AdditionalKey;

            CreationSource = lic.CreationSource;
            ProductName = lic.DescriptionObj?.Description;

            // Procurements with a DateToUTC set are dropped, so only open-ended procurements
            // remain.
            if(lic.Procurements != null)
                Procurements = lic.Procurements.Where(proc => !proc.DateToUTC.HasValue).Select(proc => new PersistedProcurement(proc)).ToList<IProcurement>();

            // PackageID decodes as follows: null means Regular, 7 means a Component of package 7,
            // and 0 (or any non-positive value) means a Package. UploaderFeatureBuilder uses this
            // same encoding when it writes the value.
            FeatureKind = lic.PackageID == null ? FeatureKind.Regular : 
            (lic.PackageID > 0 ? FeatureKind.Component : FeatureKind.Package);
        }

        public PersistedFeature(License lic, IList<PersistedFeature> potentialParentFeatures = null)
        {
            if (lic == null) throw new ArgumentNullException("lic");
            if (lic.PackageID > 0 && potentialParentFeatures == null) throw new ArgumentNullException(string.Format("{0} is null, license:{1} is a component!!", nameof(potentialParentFeatures), lic.ID));

            Init(lic);
            
            if (lic.PackageID > 0 && potentialParentFeatures != null)
            {
                // Single throws unless exactly one package feature in the list has this ID, so the
                // parent must be present and unique.
                ParentPackageFeature = potentialParentFeatures.Where(f => f.FeatureKind == FeatureKind.Package && f.Id == lic.PackageID).Single();
                Procurements = ParentPackageFeature.Procurements.Select(proc => {
                    IProcurement procClone = (IProcurement) proc.Clone();
                    // The clones drop ComponentsInfo, so the component does not carry the
                    // package's component details.
                    procClone.ComponentsInfo = null;
                    return procClone;
                }).ToList(); //same as parent's procurements, we will count on the packages procurement 
            }
        }

        public int Id { get; set; }

        private PersistedFeature() { }

        public override object Clone()
        {
            // The private constructor skips Init. FetchValuesToNewFeature copies the base values,
            // and Id is set here because the base copy does not know about it.
            PersistedFeature pf = new PersistedFeature();
            FetchValuesToNewFeature(pf);
            pf.Id = Id;
            return pf;
        }
    }
}
