using System;

namespace BravaTia.Shared.Public.Enums
{
    /// <summary>
    /// FLEXlm DUP_GROUP bits (USER=U, HOST=H, DISPLAY=D, VENDOR=V, SITE, NONE) as flags; 0 means not defined. Stored as a number. The one-letter names let DUP_GROUP=UHD be parsed letter by letter.
    /// </summary>
    [Flags]
    public enum FLEXlmDupGroup
    {
        // not defined; matches any group
        NotDefined = None,
        None = 0,
        Unknown = None,
        User = USER,
        UserName = USER,
        UserProject = USER,
        GroupByUser = USER,
        USER = 1,
        U = USER,
        Host = HOST,
        WORKSTATION = HOST,
        HOST = 2,
        GroupByWorkstation = HOST,
        H = HOST,
        UserHost = 3,
        GroupByUserWorkstation = UserHost,
        DISPLAY = 4,
        Display = DISPLAY,
        D = DISPLAY,
        HostnameAndDispaly = 6,
        UniqueBy_USER_HOST_DISPLAY = 7,
        GroupByUserWorkstationDisplay = UniqueBy_USER_HOST_DISPLAY,
        Vendor = VENDOR,
        GroupByVendor = VENDOR,
        V = VENDOR,
        VENDOR = 8,
        // UHDV
        REPRISE = 15,
        SITE = 0x10,
        GroupBySite = SITE,
        CUSTOM = 0x20,
        Custom = CUSTOM,
        UPPER_CASE_NAME_AND_VENDOR = 0x100,
        // DUP_GROUP=NONE
        NONE = 0x4000,
        GroupByNone = NONE,
    }
}
