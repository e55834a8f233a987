/*
 * Built-in license-server type named "BravaTia Generic". It reports denial support but no
 * administration and adds no default config items; LMPluginsManager keeps one shared static
 * instance of it.
 */
using System;
using log4net;
using BravaTia.Shared.Public;


namespace SeltaNo.Shared.LicenseServerPlugin
{
    public class LicenseServerTypeUnifiedXml : LicenseServerType
    {     
        public override string Type
        {
            get
            {
                return "BravaTia Generic";
            }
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
            get
            {
                return true;
            }
        }

    }
}
