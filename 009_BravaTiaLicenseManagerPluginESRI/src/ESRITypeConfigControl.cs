/*
 * Configuration control for the ArcGIS Online server type; it adds nothing to the base control's
 * behaviour.
 */
#region

using BravaTia.LicenseManager.Plugin.Config.UI;

#endregion

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    public class ESRITypeConfigControl : LicenseServerTypeConfigControl

    {
        public ESRITypeConfigControl(LicenseServerTypeESRI typeConfig) : base(typeConfig)
        {

        }

    }
}
