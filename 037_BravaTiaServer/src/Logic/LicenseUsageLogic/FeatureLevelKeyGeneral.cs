/*
 * Provides the general FeatureLevelKey variant. It adds nothing to the base, and each constructor
 * passes its feature, usage or statistics source straight through.
 */
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class FeatureLevelKeyGeneral : FeatureLevelKey
    {
        public FeatureLevelKeyGeneral(LicenseManager.Plugin.Common.ILicenseManagerFeature license)
            :base(license)
        {
        }

        public FeatureLevelKeyGeneral(LicenseInUseHS licInUse)
            : base(licInUse)
        {
        }

        public FeatureLevelKeyGeneral(FeatureUsageStatistics featureUsageStatistics)
            : base(featureUsageStatistics)
        {
        }
    }
}
