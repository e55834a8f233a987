/*
 * Names the FLEXlmDupGroup values used for grouping duplicate license usage. Composite groupings
 * are built by bitwise OR, so each combination is one enum value carrying several grouping flags.
 */
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class DupGroupConsts
    {
        public static FLEXlmDupGroup GroupByNone = FLEXlmDupGroup.NONE;
        public static FLEXlmDupGroup GroupBySite = FLEXlmDupGroup.SITE;
        public static FLEXlmDupGroup GroupByDisplay = FLEXlmDupGroup.DISPLAY;
        public static FLEXlmDupGroup GroupByVendor = FLEXlmDupGroup.VENDOR;
        public static FLEXlmDupGroup GroupByUser = FLEXlmDupGroup.USER;
        public static FLEXlmDupGroup GroupByWorkstation = FLEXlmDupGroup.WORKSTATION;
        public static FLEXlmDupGroup GroupByCustom = FLEXlmDupGroup.CUSTOM;

        /// <summary>
        /// The OR only yields a distinct combined value if the enum members occupy separate bits.
        /// </summary>
        public static FLEXlmDupGroup GroupByUserWorkstation = GroupByUser | GroupByWorkstation;
        public static FLEXlmDupGroup GroupByUserWorkstationDisplay = GroupByUser | GroupByWorkstation | GroupByDisplay;

        public static FLEXlmDupGroup GroupByCustomUser = GroupByCustom | GroupByUser;
        public static FLEXlmDupGroup GroupByCustomWorkstation = GroupByCustom | GroupByWorkstation;
        public static FLEXlmDupGroup GroupByCustomUserWorkstation = GroupByCustom | GroupByUser | GroupByWorkstation;
    }
}
