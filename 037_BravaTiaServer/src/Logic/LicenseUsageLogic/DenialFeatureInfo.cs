/*
 * Settable holder for a denied feature's name, vendor, version, additional key and optional
 * license type, implementing IDenialFeatureInfo so license matching can read and fill these
 * values.
 */
using System;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class DenialFeatureInfo : IDenialFeatureInfo
    {
        public DenialFeatureInfo()
        {
        }

        public string AdditionalKey { get; set; }
        public string FeatureName { get; set; }
        public LicenseTypes? LicenseType { get; set; }
        public string Vendor { get; set; }
        public string Version { get; set; }
    }

}
