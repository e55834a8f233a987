/*
 * Lists licence types as an enum whose numbers come from declaration order, starting at Evaluation
 * = 0, with trailing names reusing earlier values as alternate spellings.
 */
namespace BravaTia.LicenseManager.MitaRex.Enums
{
    public enum BravaTiaLicenseTypes
    {
        /// <summary>
        /// Each value is implicit: Evaluation is 0, Trial 11 and None 12, so adding a member
        /// mid-list shifts every later number.
        /// </summary>
        Evaluation,
        Light,
        SingleVendor,
        Pro,
        Enterprise,
        Academic,
        Legacy,
        NotLicensed,
        SiteLicense,
        Standard,
        LiveMonitoring,
        Trial,
        // Names used by the server (037), the licence engine (046), the installer (029) and the
        // evaluation writer (045). Other spellings of one type are aliases.
        None,
        Term,
        Permanent,
        PermanentPlusSA,
        FLEX,
        FLEXPlusSA,
        OEM,
        TEMP,
        OEMPER,
        AzureMarketplace,
        Node,
        Cloud,
        Metering,
        IT_Inventory,
        Pay_Per_Use,
        Pay_Per_Actual_Use,
        License_Optimization,
        Instrumentation,
        IT_Network_Monitoring,
        IT_Network_Device,
        IT_Server,
        LIC_Evaluation_license,
        AdHoc,
        Basic,
        BravaTia_Legacy_RLM,
        BravaTia_Tracker_3_0_17_and_Below,
        BravaTia_Tracker_Live,
        BravaTia_Tracker_Trial,
        CEM,
        Corporate,
        Demo,
        Emergency,
        Free,
        LicenseFile,
        LicenseOnlineDemo,
        Perpetual,
        Project,
        ProjectAndLicense,
        StandardOpenJaws,
        Subscription,
        TSM,
        /// <summary>
        /// An alias holds the same number as its target, so Enum.Parse accepts both spellings, but
        /// ToString of that number may return either name.
        /// </summary>
        ENTERPRISE = Enterprise,
        Not_Licensed = NotLicensed,
        NONE = None,
        Undefined = None
    }
}
