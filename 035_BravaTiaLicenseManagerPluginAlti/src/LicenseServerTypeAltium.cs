/*
 * Describes the server type named "Altium". It adds no default config items, reports
 * administration as unsupported and reports denials as supported.
 */
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Altium
{
    internal class LicenseServerTypeAltium : LicenseServerType
    {
        public override string Type => "Altium";

        public override void InitDefaultConfigItems()
        {
        }

        public override bool SupportsAdministration
        {
            get { return false; }
        }

        public override bool SupportDenials => true;
    }
}
