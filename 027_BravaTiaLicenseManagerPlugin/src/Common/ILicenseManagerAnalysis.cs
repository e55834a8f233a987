/*
 * Contract for one analysis of a license manager: header, features, server nodes and vendors, and
 * two flags. ExpirationDateToUTC takes the config and the execution environment to convert
 * expiration dates.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public interface ILicenseManagerAnalysis
    {
        ILicenseManagerHeader Header { get; set; }
        IList<ILicenseManagerFeature> Features { get; set; }
        IList<ILicenseManagerNode> LicenseServerNodes { get; set; }
        IList<IVendorDetails> Vendors { get; set; }
        bool IgnoreAnalysis { get; set; }
        bool IsDefault { get; set; }
        void ExpirationDateToUTC(ILicenseManagerConfig config, CommandExecutionEnvironment commandExecutionEnvironment);
    }
}
