/*
 * Header data for one license manager result. A new header starts as Up, marked as coming from the
 * master, with an empty OutputState; Version and RequestTimeUtc stay null until they are set.
 */
using System;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Execute;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicenseManagerHeader : ILicenseManagerHeader
    {
        public LicenseManagerStatus Status { get; set; }
        public OutputState StatusDescription { get; set; }
        public Version Version { get; set; }
        public DateTime? RequestTimeUtc { get; set; }
        public bool IsFromMaster { get; set; }

        public LicenseManagerHeader()
        {
            this.StatusDescription = new OutputState();
            this.Status = LicenseManagerStatus.Up;
            this.IsFromMaster = true;
        }
    }
}
