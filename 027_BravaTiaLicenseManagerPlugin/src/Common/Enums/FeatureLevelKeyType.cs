namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// Whether a key points to the feature as a whole or to one pool of it. Each plug-in names the level after its own key; those names are aliases.
    /// </summary>
    public enum FeatureLevelKeyType
    {
        GENERAL = GeneralFeature,
        Feature = GeneralFeature,
        FEATURE = GeneralFeature,
        FeatureName = GeneralFeature,
        Name = GeneralFeature,
        NameVendor = GeneralFeature,
        VendorFeature = GeneralFeature,
        Vendor = GeneralFeature,
        FeatureNameAndVersion = GeneralFeature,
        FeatureAndVersion = GeneralFeature,
        ServerPlusVendorPlusFeatureName = GeneralFeature,
        GeneralFeature = 0,
        KEY = GeneralFeature,
        Count = GeneralFeature,
        ServerName = GeneralFeature,
        Type1 = GeneralFeature,
        Optional = GeneralFeature,
        AttributePointer = GeneralFeature,
        SPECIFIC_POOL = SpecificPool,
        Pool = SpecificPool,
        SpecificPool = 1,
        PoolOnly = SpecificPool,
        FeatureNameLicensesVersion = SpecificPool,
        LicenseID = SpecificPool,
    }
}
