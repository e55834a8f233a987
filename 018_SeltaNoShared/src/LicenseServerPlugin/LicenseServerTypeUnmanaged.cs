/*
 * Built-in "Unmanaged" license-server type with no administration support and no default config
 * items. SupportDenials is left to the base class.
 */
using BravaTia.Shared.Public;
using System;

namespace SeltaNo.Shared.LicenseServerPlugin
{
    public class LicenseServerTypeUnmanaged : LicenseServerType
    {

        public override string Type
        {
            get
            {
                return "Unmanaged";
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


    }
}
