/*
 * Holds optional extra inputs passed to the analyzer's Init: a main token feature name, a vendor
 * list and a feature-to-vendor map.
 */
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public class AdditionalParams
    {
        public string MainTokenFeatureName { get; set; }

        public List<string> BravaTiaLicensedVendorsToMultiplePools { get; set; }

        public Dictionary<string, string> FeatureVendorMapping { get; set; }

    }
}
