namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// Restriction of a reserved license (FLEXlm RESERVE lines: the captured word USER, HOST, ... is parsed by name).
    /// </summary>
    public enum LicenseRestrictionType
    {
        ANY = 0,
        RESERVE_BY_USER = 1,
        USER = RESERVE_BY_USER,
        RESERVE_BY_HOST = 2,
        HOST = RESERVE_BY_HOST,
        RESERVE_BY_GROUP = 3,
        GROUP = RESERVE_BY_GROUP,
        INTERNET = RESERVE_BY_INTERNET,
        RESERVE_BY_INTERNET = 4,
        HOST_GROUP = RESERVE_BY_INTERNET_GROUP,
        RESERVE_BY_INTERNET_GROUP = 5,
        RESERVE_BY_DISPLAY = 6,
        DISPLAY = RESERVE_BY_DISPLAY,
        RESERVE_BY_INTERNET_DOMAIN = 7,
        PROJECT = RESERVE_BY_PROJECT,
        RESERVE_BY_PROJECT = 8,
        RESERVE_BY_PKG = 9,
        PACKAGE = RESERVE_BY_PKG,
    }
}
