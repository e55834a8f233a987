using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Flexlm
{
  public  interface IParamsCache
    {
        /// <summary>
        /// Shared across the parser and analyzers; the file parser sets it and the others read it,
        /// so it must be filled before output or logs are analyzed.
        /// </summary>
        string MainTokenName { get; set; }
        /// <summary>
        /// This dictionary can be used to store the association between FEATURE and Vendor
        /// In case of MSC it's all in one daemon but we want to present it as multiple vendors
        /// </summary>
        Dictionary<string, string> FeatureVendor { get; set; }

        List<string> BravaTiaLicensedVendorsToMultiplePools { get; set; }
    }
}
