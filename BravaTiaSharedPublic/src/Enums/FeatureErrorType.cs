namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Error state of a feature in an output.
    /// </summary>
    public enum FeatureErrorType
    {
        None = NoError,
        NoError = 0,
        OK = NoError,
        Warning = 1,
        NormalError = 2,
        Unsupported = 3,
        UnsupportedFeature = Unsupported,
        Fatal = 4,
    }
}
