/*
 * Plain data record for one license denial: when it happened, which user, server and workstation
 * were involved, the vendor, product, feature and version, the major and minor error codes, the
 * message and the denial type.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicenseDenial : ILicenseDenial
    {
        public DateTime DenialTime { get; set; }
        public string UserName { get; set; }
        public string ServerName { get; set; }
        public string Workstation { get; set; }
        public string Vendor { get; set; }
        public string Product { get; set; }
        public string Feature { get; set; }
        public string FeatureVersion { get; set; }
        public int MajorError { get; set; }
        public int MinorError { get; set; }
        public string ErrorMessage { get; set; }

        public DenialType DenialType { get; set; }

    }
}
