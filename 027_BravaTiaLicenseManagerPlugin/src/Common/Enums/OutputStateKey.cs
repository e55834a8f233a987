namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    /// <summary>
    /// Result of getting command output. The numbers are fixed, so stored values stay valid.
    /// </summary>
    public enum OutputStateKey
    {
        OK = 0,
        FAILED_EXECUTE = 1,
        NO_OUTPUT_IN_DB_FROM_BROKER = 2,
        DEMO_TEST_FILE_NOT_FOUND = 3,
        GENERAL_ERROR = 4,
        ANALYZE_ERROR = 5,
    }
}
