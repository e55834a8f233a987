/*
 * One component of a package with its name, version, quantity and tokens. Components can be
 * cloned.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicensePackageComponent : ICloneable
    {
        string ComponentName { get; set; }
        string Version { get; set; }
        int Quantity { get; set; }
        int NumOfTokens { get; set; }
    }
}
