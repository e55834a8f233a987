/*
 * The feature behind a license denial: feature name, vendor, version, an optional license type and
 * an additional key.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public interface IDenialFeatureInfo
    {
        string AdditionalKey { get; set; }
        string FeatureName { get; set; }
        LicenseTypes? LicenseType { get; set; }
        string Vendor { get; set; }
        string Version { get; set; }
    }
}
