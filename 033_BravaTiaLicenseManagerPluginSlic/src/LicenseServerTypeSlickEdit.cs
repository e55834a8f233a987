/*
 * Defines the SlickEdit license server type: it registers one config item, the selicutil path
 * under SelicUtilPathKey with an empty default, reports that administration is unsupported, and
 * names the type SlickEdit.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    class LicenseServerTypeSlickEdit : BravaTia.Shared.Public.LicenseServerType
    {
        public static readonly string SelicUtilPathKey = "slickedit_selicutil_path";    

        public override void InitDefaultConfigItems()
        {
            _configNames.Add(SelicUtilPathKey);
            _configValues.Add(SelicUtilPathKey, "");
        }

        public override bool SupportsAdministration
        {
            get { return false; }
        }

        public override string Type
        {
            get { return "SlickEdit"; }
        }
    }
}
