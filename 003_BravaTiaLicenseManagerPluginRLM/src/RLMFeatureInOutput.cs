/*
 * A usage-output feature that adds a reserved-license count and a host id to
 * LicenseManagerFeature.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    public class RLMFeatureInOutput : LicenseManagerFeature
    {        
        public int NumberOfLicensesReserved { get; set; }
        public string HostId { get; set; }
    }
}
