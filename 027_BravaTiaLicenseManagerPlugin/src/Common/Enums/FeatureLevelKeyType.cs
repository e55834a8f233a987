namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// Whether a key points to the feature as a whole or to one pool of it.
    /// </summary>
    public enum FeatureLevelKeyType
    {
        GeneralFeature,
        SpecificPool
    }
}
