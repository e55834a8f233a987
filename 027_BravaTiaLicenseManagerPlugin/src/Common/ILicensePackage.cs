/*
 * Contract for a license package: its name, vendor and version, the components it bundles,
 * superseding data, suite flags, and nullable issuing and start dates.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicensePackage
    {
        string PackageName { get; set; }
        string Vendor { get; set; }
        string Version { get; set; }
        IList<ILicensePackageComponent> PackageComponents { get; set; }
        bool Supersedes { get; set; }
        string[] SupersedingList { get; set; }
        bool Suite { get; set; }
        bool SuiteReserved { get; set; }
        DateTime? IssuingDate { get; set; }
        DateTime? StartDate { get; set; }
    }
}
