/*
 * Per-feature parsing contract: each method reads one LicenseOutput and extracts a single aspect
 * of a feature, such as its name, version, usage, denials, expiration dates, licence type, host ID
 * or validity.
 */
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Analyze
{
    public interface ILicenseManagerFeatureAnalyzer
    {
        string AnalyzeFeatureVersion(LicenseOutput licenseOutput);
        string AnalyzeFeatureName(LicenseOutput licenseOutput);
        IList<Common.ILicenseDenial> AnalyzeDenials(LicenseOutput licenseOutput);

        IList<Common.ILicenseInUse> AnalyzeUsage(LicenseOutput licenseOutput);
        IList<Common.IExpirationDate> AnalyzeFeatureExpirationDates(LicenseOutput licenseOutput);
        LicenseTypes AnalyzeLicenseType(LicenseOutput licenseOutput);
        string AnalyzeHostID(LicenseOutput licenseOutput);
        bool AnalyzeValid(LicenseOutput licenseOutput);
    }

}
