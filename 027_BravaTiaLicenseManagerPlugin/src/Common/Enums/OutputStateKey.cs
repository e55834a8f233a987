namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// Result of getting command output. The numbers are fixed, so stored values stay valid. Plug-ins name the same results differently; those names are aliases.
    /// </summary>
    public enum OutputStateKey
    {
        // FeaturesQueryFailed: the name GreenHills (007) gives its successful query
        Ok = OK,
        ok = OK,
        SUCCESS = OK,
        Success = OK,
        Succeeded = OK,
        Normal = OK,
        AllOk = OK,
        OK = 0,
        PluginRunSuccess = OK,
        PROCESSING_FINISHED_SUCCESSFULLY = OK,
        FeaturesQueryFailed = OK,
        UP = OK,
        Data = OK,
        CommandError = FAILED_EXECUTE,
        ExecutionError = FAILED_EXECUTE,
        FAILED_EXECUTE = 1,
        HttpRequestFailed = FAILED_EXECUTE,
        NetworkError = FAILED_EXECUTE,
        NO_OUTPUT_IN_DB_FROM_BROKER = 2,
        DEMO_TEST_FILE_NOT_FOUND = 3,
        Error = GENERAL_ERROR,
        ServerError = GENERAL_ERROR,
        OriginalApplicationError = GENERAL_ERROR,
        GENERAL_ERROR = 4,
        Parsing = ANALYZE_ERROR,
        OriginalApplicationParsingFailed = ANALYZE_ERROR,
        InvalidData = ANALYZE_ERROR,
        ANALYZE_ERROR = 5,
        TimeMismatch = 6,
        UnsupportedLicenseServerVersion = 7,
        unknown = 8,
        Warning = 9,
    }
}
