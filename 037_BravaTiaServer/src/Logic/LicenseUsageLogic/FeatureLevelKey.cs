/*
 * Builds comparable keys that identify a feature by license type, name and vendor, whatever the
 * data comes from: a reported feature, a stored usage's parent license, or usage statistics. The
 * Create overloads pick a subclass by FeatureLevelKeyType. Equals and GetHashCode let keys from
 * those different sources meet in the same dictionary or set.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class FeatureLevelKey
    {
        protected BravaTia.Shared.Public.Enums.LicenseTypes LicenseType { get; set; }
        private string Name { get; set; }
        private string Vendor { get; set; }
        protected FeatureLevelKey(ILicenseManagerFeature license)
        {
            this.LicenseType = license.LicenseType;
            this.Name = license.Name;
            this.Vendor = license.Vendor;
        }
        /// <summary>
        /// Reads every field from ParentLicense, so a usage without one cannot produce a key.
        /// </summary>
        protected FeatureLevelKey(LicenseInUseHS licInUse)
        {
            this.LicenseType = licInUse.ParentLicense.LicenseType;
            this.Name = licInUse.ParentLicense.Name;
            this.Vendor = licInUse.ParentLicense.Vendor;
        }
        protected FeatureLevelKey(FeatureUsageStatistics featureUsageStatistics)
        {
            this.LicenseType = featureUsageStatistics.LicenseType;
            this.Name = featureUsageStatistics.FeatureName;
            this.Vendor = featureUsageStatistics.Vendor;
        }

        /// <summary>
        /// Returns null for any key type other than GENERAL and SPECIFIC_POOL. The two overloads
        /// below follow the same rule.
        /// </summary>
        public static FeatureLevelKey Create(FeatureLevelKeyType featureLevelKeyType, LicenseInUseHS licInUse)
        {
            FeatureLevelKey key = null;

            switch (featureLevelKeyType)
            {
                case FeatureLevelKeyType.GENERAL:
                    key = new FeatureLevelKeyGeneral(licInUse);
                    break;
                case FeatureLevelKeyType.SPECIFIC_POOL:
                    key = new FeatureLevelKeySpecificPool(licInUse);
                    break;
            }

            return key;
        }

        public static FeatureLevelKey Create(FeatureLevelKeyType featureLevelKeyType, ILicenseManagerFeature license)
        {
            FeatureLevelKey key = null;

            switch (featureLevelKeyType)
            {
                case FeatureLevelKeyType.GENERAL:
                    key = new FeatureLevelKeyGeneral(license);
                    break;
                case FeatureLevelKeyType.SPECIFIC_POOL:
                    key = new FeatureLevelKeySpecificPool(license);
                    break;
            }

            return key;
        }

        public static FeatureLevelKey Create(FeatureLevelKeyType featureLevelKeyType, FeatureUsageStatistics featureUsageStatistic)
        {
            FeatureLevelKey key = null;

            switch (featureLevelKeyType)
            {
                case FeatureLevelKeyType.GENERAL:
                    key = new FeatureLevelKeyGeneral(featureUsageStatistic);
                    break;
                case FeatureLevelKeyType.SPECIFIC_POOL:
                    key = new FeatureLevelKeySpecificPool(featureUsageStatistic);
                    break;
            }

            return key;
        }

        /// <summary>
        /// Compares only name, type and vendor. The runtime class is not checked here, so a general
        /// key and a specific-pool key holding the same three values compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool result = false;

            if (obj is FeatureLevelKey)
            {
                result = ((obj as FeatureLevelKey).Name == Name && (obj as FeatureLevelKey).LicenseType == LicenseType && (obj as FeatureLevelKey).Vendor == Vendor);
            }

            return result;
        }

        /// <summary>
        /// Hashes the name, or the vendor when the name is null, or an empty string when both are
        /// null. Equal keys share name and vendor, so they hash alike. Keys with the same name but
        /// a different type or vendor collide, and Equals then tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            return (Name ?? Vendor ?? "").GetHashCode();
        }

        /// <summary>
        /// Prints just the name, so keys that differ in type or vendor look the same in logs.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
