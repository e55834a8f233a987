/*
 * Makes a feature-level key that also distinguishes version, license type and additional key.
 * These are copied from the usage's parent license, from usage statistics or from a
 * license-manager feature. Equals and GetHashCode combine these fields with the base key, so
 * usages and statistics from the same pool can meet in one dictionary entry.
 */
using BravaTia.Server.DAL.Domain;
using System;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    class FeatureLevelKeySpecificPool : FeatureLevelKey
    {
        public string Version { get; set; }
        public string AdditionalKey { get; set; }

        public FeatureLevelKeySpecificPool(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            this.Version = licInUse.ParentLicense.Version;
            this.LicenseType = licInUse.ParentLicense.LicenseType;
            this.AdditionalKey = licInUse.ParentLicense.AdditionalKey;
        }

        public FeatureLevelKeySpecificPool(FeatureUsageStatistics usageStatistics)
            : base(usageStatistics)
        {
            this.Version = usageStatistics.Version;
            this.LicenseType = usageStatistics.LicenseType;
            this.AdditionalKey = usageStatistics.AdditionalKey;
        }

        public FeatureLevelKeySpecificPool(LicenseManager.Plugin.Common.ILicenseManagerFeature license)
            : base(license)
        {
            this.Version = license.Version;
            this.LicenseType = license.LicenseType;
            this.AdditionalKey = license.AdditionalKey;
        }

        public override bool Equals(object obj)
        {
            var voj = obj as FeatureLevelKeySpecificPool;
            if (voj == null)
            {
                return false;
            }

            // A null and an empty string count as equal here. Otherwise string.Equals compares by
            // ordinal value, so a null version never equals an empty one only through this second
            // branch.
            var versionEqual = string.IsNullOrEmpty(voj.Version) && string.IsNullOrEmpty(this.Version) || string.Equals(voj.Version, this.Version);
            var additionalEqual = string.IsNullOrEmpty(voj.AdditionalKey) && string.IsNullOrEmpty(this.AdditionalKey) || string.Equals(voj.AdditionalKey, this.AdditionalKey);


            // A match also requires the base key to match, and obj must be a
            // FeatureLevelKeySpecificPool.
            return versionEqual && voj.LicenseType == this.LicenseType && additionalEqual && base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Null and empty values share one placeholder hash, which keeps hashing consistent
            // with Equals treating them as equal.
            var versionHash = "NULL_VERSION".GetHashCode();
            if (!string.IsNullOrEmpty(Version))
            {
                versionHash = Version.GetHashCode();
            }

            var additionalHash = "NULL_ADDITIONAL".GetHashCode();
            if (!string.IsNullOrEmpty(AdditionalKey))
            {
                additionalHash = AdditionalKey.GetHashCode();
            }


            // The sum wraps on overflow in the default unchecked context rather than throwing.
            return versionHash + LicenseType.GetHashCode() + additionalHash + base.GetHashCode();
        }
    }
}
