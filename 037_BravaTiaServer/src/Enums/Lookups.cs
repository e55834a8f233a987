/*
 * Lookup enumerations used across the server. Most are plain ordinal lists, but a few carry
 * explicit values or attributes that matter wherever their numbers or text are stored or parsed.
 */
using System.ComponentModel;

namespace BravaTia.Server.Enums
{
    /// <summary>
    /// Each value is a character code, so the underlying numbers are 48, 49 and 50 rather than 0 to
    /// 2; casting a char such as '1' gives Enabled directly.
    /// </summary>
    public enum RoleEnabled { Denied = '0', Enabled = '1', Disabled = '2' }
    public enum PortDataCompletionStatus { Busy, Free, Unknown }
    public enum VendorStatus { UP, Down }
    public enum UsageResolveStatus { NeedsToBeResolved, Resolved, ResolvingFailed, Unknown };
    /// <summary>
    /// AdministrativeRole shares Role's value 3, so the two compare equal, and which name ToString
    /// returns for 3 is not guaranteed.
    /// </summary>
    public enum PermissibleEntityType { None, User, Group, Role, Project, Workstation, Other, ParentGroup, Filter, EveryUser, AdministrativeRole = Role }
    public enum UpdateAction { None, Add, Update, Delete }
    public enum PermissionRestrictionReason { NotPermitted, NotLicensed, NotConfigured }
    /// <summary>
    /// Values are grouped in hundreds, each with a header at x00 and an END marker at x99, so a
    /// line's group follows from value / 100; for example, LINGER is 104 and 104 / 100 = 1, the
    /// per-feature group.
    /// </summary>
    public enum OptionLineType
    {
        //from file
        PER_ENTITY_PERMISSIONS = 0,
        RESERVE = 1,
        EXCLUDE = 2,
        INCLUDE = 3,
        EXCLUDEALL = 4,
        INCLUDEALL = 5,
        EXCLUDE_BORROW = 6,
        INCLUDE_BORROW = 7,
        MAX = 8,
        END_PER_ENTITY_PERMISSIONS = 99,

        //group (hard-coded)
        PER_OPTION_FILE_PERMISSIONS = 100,

        //from file
        BORROW_LOWWATER = 101,
        MAX_BORROW_HOURS = 102,
        TIMEOUT = 103,
        LINGER = 104,
        MAX_OVERDRAFT = 105,
        END_PER_FEATURE_PERMISSIONS = 199,

        //group (hard-coded)
        POLICY = 200,

        //from file
        TIMEOUTALL = 201,
        GROUPCASEINSENSITIVE = 202,
        NOLOG = 203,
        REPORTLOG = 204,
        DEBUGLOG = 205,
        END_POLICY = 299,

        //group (hard-coded)
        DIRECTIVES = 300,

        //from file
        GROUP = 301,
        HOST_GROUP = 302,

        //line type for commented lines
        COMMENT = 303,

        END_DIRECTIVES = 399,

        //line type for standard file lines
        NONE =400
    };

    /// <summary>
    /// The Description text gives the keyword's spelling. Three of them are lowercase, so matching
    /// the file text by member name would miss them.
    /// </summary>
    public enum OptionFileFeatureKeywordName
    {
        [Description("VERSION")]VERSION = 0,
        [Description("HOSTID")]HOSTID = 1,
        [Description("EXPDATE")]EXPDATE = 2,
        [Description("KEY")]KEY = 3,
        [Description("SIGN")]SIGN = 4,
        [Description("ISSUER")]ISSUER = 5,
        [Description("NOTICE")]NOTICE = 6,
        [Description("VENDOR_STRING")]VENDOR_STRING = 7,
        [Description("dist_info")]DIST_INFO = 8,
        [Description("user_info")]USER_INFO = 9,
        [Description("asset_info")]ASSET_INFO = 10
    }

    public enum TokenFlexUsageChartType { MostExpensive, MostUsed}
    public enum TokenFlexGroupByPeriod { Off, Day, Week, Month, Year}
    public enum TokenFlexGroupByType { Family, User, ManageableUsageItems }

    public enum RequestProcessFuncParamType
    {
        Analyzer,
        Response,
        ClientIPAddress,
        LoginSession,
        DenyServersList,
        UseACL,
        IsLightVersion,
        IsLiveMonitoringVersion
    }
}
