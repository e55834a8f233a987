/*
 * Extends the common Feature with RLM license fields: duplicate quantity, user name, password,
 * time zone and platform set. Equality, hashing and cloning all take these fields into account.
 * SetFromLicense fills a feature and one RLMProcurement from an RLMLicense, which turns parsed
 * licenses into features. Equals and GetHashCode combine the base comparison with the five extra
 * fields.
 */
using System;

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMFeature : Feature
    {

        public int? DupQuantity { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int Timezone { get; set; }
        /// <summary>
        /// A flag set, so several platforms may be OR'd together.
        /// </summary>
        public RLMAnalyzer.PlatformNames PlatformList { get; set; }

        #region Object
        public override bool Equals(object obj)
        {
            if (!(obj is RLMFeature))
            {
                return false;
            }
            // The expression obj as RLMFeature has static type RLMFeature, so this call resolves
            // to the Equals(Feature) overload below rather than calling itself.
            return Equals(obj as RLMFeature);
        }

        /// <summary>
        /// Returns false for anything that is not an RLMFeature, including a plain Feature, even
        /// when the base fields match.
        /// </summary>
        public override bool Equals(Feature other)
        {
            if (!(other is RLMFeature))
            {
                return false;
            }
            RLMFeature feature = (RLMFeature)other;
            return base.Equals(other)
                && DupQuantity.Equals(feature.DupQuantity)
                && String.Equals(UserName, feature.UserName)
                && String.Equals(Password, feature.Password)
                && Timezone.Equals(feature.Timezone)
                && PlatformList.Equals(feature.PlatformList);
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// The copy goes through FetchValuesToNewFeature, so base and RLM fields are copied in one
        /// place.
        /// </summary>
        public override object Clone()
        {
            RLMFeature feature = new RLMFeature();
            FetchValuesToNewFeature(feature);
            return feature;
        }

        protected override void FetchValuesToNewFeature(Feature feature)
        {
            base.FetchValuesToNewFeature(feature);
            RLMFeature rlmFeature = feature as RLMFeature;

            // When the target is not an RLMFeature, only the base fields are copied.
            if (rlmFeature == null)
            {
                return;
            }

            rlmFeature.DupQuantity = DupQuantity;
            rlmFeature.UserName = UserName;
            rlmFeature.Password = Password;
            rlmFeature.Timezone = Timezone;
            rlmFeature.PlatformList = PlatformList;       
        }

        #endregion

        /// <summary>
        /// Each call appends another procurement without clearing Procurements, so calling it twice
        /// on one feature leaves two procurements. ParentPackageFeature is reset to null.
        /// </summary>
        public void SetFromLicense(RLMLicense lic)
        {
            BaseQuantity = lic.BaseQuantity;
            DupGroup = lic.DupGroup;
            FeatureName = lic.FeatureName;
            HostIDs = lic.HostIDs;
            IsTokenBased = lic.IsTokenBased;
            LicenseType = lic.LicenseType;
            NumOfTokens = lic.NumOfTokens;
            Quantity = lic.Quantity;
            SortOrder = lic.SortOrder;
            Vendor = lic.Vendor;
            VendorString = lic.VendorString;
            Version = lic.Version;
            // IsPackage selects the Package kind; otherwise the kind is Regular.
            FeatureKind = lic.IsPackage ? BravaTia.LicenseManager.Plugin.Common.FeatureKind.Package : BravaTia.LicenseManager.Plugin.Common.FeatureKind.Regular;
            ParentPackageFeature = null;

            RLMProcurement procurement = new RLMProcurement();
            procurement.SetFromLicense(lic);
            Procurements.Add(procurement);

            DupQuantity = lic.DupQuantity;
            UserName = lic.UserName;
            Password = lic.Password;
            Timezone = lic.Timezone;
            PlatformList = lic.PlatformList;
        }

        public void ComputeQuantity()
        {
            base.ComputeQuantity();
        }

        /// <summary>
        /// Starts from the base hash, then for each RLM field multiplies by 16777619 and XORs in
        /// that field's hash. A null or empty string and a null DupQuantity contribute 0, so fields
        /// that Equals treats as equal also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            int res = base.GetHashCode();
            res = (res * 16777619) ^ ((DupQuantity == null) ? 0 : DupQuantity.GetHashCode());
            res = (res * 16777619) ^ (String.IsNullOrEmpty(UserName) ? 0 : UserName.GetHashCode());
            res = (res * 16777619) ^ (String.IsNullOrEmpty(Password) ? 0 : Password.GetHashCode());
            res = (res * 16777619) ^ (Timezone.GetHashCode());
            res = (res * 16777619) ^ (PlatformList.GetHashCode());
            
            return res;
        }
    }
}
