/*
 * Result of GetLicenseInfo: a status, plus the license type once a LICENSE_TYPE entry parses.
 */
using BravaTia.LicenseManager.Enums;
using BravaTia.LicenseManager.MitaRex.Enums;

namespace Server.Installer.Bootstrapper.LicenseManagement
{
    public class LicenseInfo
    {
        public BravaTiaLicenseTypes? Type { get; set; }
        public LicenseStatus Status { get; set; }
    }
}
