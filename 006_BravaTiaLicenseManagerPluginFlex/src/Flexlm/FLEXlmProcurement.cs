/*
 * Adds to the shared Procurement type the superseding list and package components that
 * FLEXlmPackage also carries.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class FLEXlmProcurement : Procurement
    {
        public string[] SupersedingList { get; set; }
        public IList<ILicensePackageComponent> PackageComponents { get; set; }
    }
}
