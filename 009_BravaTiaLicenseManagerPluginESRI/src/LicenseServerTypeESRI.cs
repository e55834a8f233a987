/*
 * Describes the ArcGIS Online server type: its type name, no default configuration items, no
 * administration support, and denials reported as supported.
 */
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    public class LicenseServerTypeESRI : LicenseServerType
    {
        public override string Type
        {
            get { return "ArcGIS Online"; }
        }

        public override void InitDefaultConfigItems()
        {
        }

        public override bool SupportsAdministration
		{
            get
            {
                return false;
            }
        }
        public override bool SupportDenials
        {
            get { return true; }
        }
    }
}
