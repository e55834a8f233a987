/*
 * Registers DSLS as a license server type that supports administration and denial reporting. It
 * has one configuration item, a DSLicSrv path that defaults to empty.
 */
using System;
using log4net;
using BravaTia.LicenseManager.Plugin.DSLS.DSLS;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;

namespace BravaTia.LicenseManager.Plugin.DSLS
{
    internal class LicenseServerTypeDSLS : LicenseServerType
    {
        public override string Type
        {
            get
            {
                return "DSLS";
            }
        }

        /// <summary>
        /// The same key goes into both the name list and the value map, so the item has an entry in
        /// each.
        /// </summary>
        public override void InitDefaultConfigItems()
        {
            _configNames.Add("DSLS_DSLicSrv_path");

            _configValues.Add("DSLS_DSLicSrv_path", "");
        }

        public override bool SupportsAdministration
        {
            get { return true; }
        }

        public override bool SupportDenials
        {
            get { return true; }
        }
    }
}
