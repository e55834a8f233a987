/*
 * Configuration contract for one license manager type. It holds the timezone, base server, type
 * name, the status, features, stop and start command lines, and flags for optional behaviors. It
 * has two Init overloads, one taking a base server and one taking a string dictionary. It also
 * builds the command data for removing a checked-out license, paired with SupportsLicenseRemoval.
 */
using System;
using BravaTia.Shared.Public;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public interface ILicenseManagerConfig
    {
        TimeZoneInfo Timezone { get; set; }
        ILicenseServerBase BaseServer { get; } 
        string TypeName { get; }

        LicenseManagerCommands StatusCommandLine { get; set; }
        LicenseManagerCommands FeaturesCommandLines { get; set; }
        LicenseManagerCommands StopCommandLine { get; set; }
        LicenseManagerCommands StartCommandLine { get; set; }

        void Init(ILicenseServerBase baseServer);
        string GetRemoveLicenseCommandData(Common.ILicenseInUse licenseInUse,string featureName);
        bool SupportsLicenseRemoval { get; }
        void Init(System.Collections.Generic.Dictionary<string, string> dictionary);
        bool SupportInsertNewSessionInCompletion(string vendor);
        bool UsePartialVendorNameInDenials { get; }
        bool SupportIsMasterAnalyzing { get; }
        bool SuppressActiveSessionsByFeatureDefinitionInDB { get; }
        bool UseBravaTiaToCompletePackageData { get; }
        bool NeedProcessingForSupportOfSpacesInUserNames { get; }    
    }
}
