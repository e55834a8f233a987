/*
 * Registers the "AutodeskCloud" server type, which has no default config items and no
 * administration support.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    internal class LicenseServerTypeAutodeskCloud : LicenseServerType
    {
        public override string Type => "AutodeskCloud";

        public override void InitDefaultConfigItems()
        {
        }
        
        public override bool SupportsAdministration => false;
    }
}
