/*
 * Sorts each denial log action into a DenialType and DenialCategory from its major error code and,
 * for one vendor, its minor code. On the first UpdateDenialTypeCategories call it picks a logic
 * object from that action's Vendor, then reuses it for every later action. The base logic maps
 * major codes alone, while EPlanLogic replaces it and checks the minor code under two major codes.
 * Both write their results straight onto the passed action, and any code they do not list ends as
 * Unknown/Unknown.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml
{
    /// <summary>
    /// Manages and updates the denial types and categories
    /// </summary>
    class DenialTypeCategory
    {
       /// <summary>
       /// Chosen once in InitLogic and null until the first update.
       /// </summary>
       private DenialTypeCategoryLogic _logic;
        /// <summary>
        /// Guards InitLogic so the logic comes only from the first action's vendor; later actions
        /// of another vendor still use it.
        /// </summary>
        private bool _isInit;
        /// <summary>
        /// Compared with string.Equals, which is ordinal and case-sensitive, so a vendor of "EPlan"
        /// gets the base logic.
        /// </summary>
        private static readonly string _eplanVendor = "eplan";

        public DenialTypeCategory()
        {
            _isInit = false;
        }

        private void InitLogic(ILogAction denAction)
        {
            // Equals is called on Vendor, so the first action must have a non-null Vendor.
            if (denAction.Vendor.Equals(_eplanVendor))
            {
                _logic = new EPlanLogic();
                return;
            }
            
            _logic = new DenialTypeCategoryLogic();

        }

        public void UpdateDenialTypeCategories(ILogAction denAction)
        {
            if (!_isInit)
            {
                InitLogic(denAction);
                _isInit = true;
            }
            // Every action, the first included, is categorised by the chosen logic.
            _logic.UpdateDenialTypeCategories(denAction);
        }

        /// <summary>
        /// Base mapping keyed on DenialMajorErr only; it is virtual so EPlanLogic can replace it
        /// whole.
        /// </summary>
        private class DenialTypeCategoryLogic
        {

            public virtual void UpdateDenialTypeCategories(ILogAction denial)
            {
                switch (denial.DenialMajorErr)
                {
                    // These five major codes go to LicensingServerComponent with an unknown type.
                    case -194:
                    case -104:
                    case -89:
                    case -39:
                    case -38:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.LicensingServerComponent;
                        break;

                    case -114:
                    case -56:
                    case -55:
                    case -54:
                    case -37:
                    case -30:
                    case -25:
                    case -21:
                    case -18:
                    case -13:
                    case -11:
                    case -10:
                    case -9:
                    case -8:
                    case -5:
                    case -3:
                    case -2:
                    case -1:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.Hardware;
                        break;

                    case -53:
                    case -52:
                    case -40:
                    case -36:
                    case -34:
                    case -33:
                    case -20:
                    case -17:
                    case -16:
                    case -15:
                    case -14:
                    case -12:
                    case -7:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.Network;
                        break;

                    // -4 is the only major code the base logic marks as DenialType.In.
                    case -4:
                        denial.DenialType = DenialType.In;
                        denial.DenialCategory = DenialCategory.Software;
                        break;

                    case -35:
                    case -26:
                    case -24:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.Software;
                        break;

                    // -101 is the only major code given DenialType.Connection.
                    case -101:
                        denial.DenialType = DenialType.Connection;
                        denial.DenialCategory = DenialCategory.LicensingServerComponent;
                        break;
                    // Also catches 0, which AnalyzeDenialError leaves when a line has no error
                    // code pair.
                    default:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.Unknown;
                        break;
                }
            }
        }

        /// <summary>
        /// Never calls the base method, so major codes the base logic maps, such as -4 or -18,
        /// become Unknown/Unknown here.
        /// </summary>
        private class EPlanLogic : DenialTypeCategoryLogic
        {

            public override void UpdateDenialTypeCategories(ILogAction denial)
            {
                switch (denial.DenialMajorErr)
                {
                    case -14:
                        // For major -14 the minor code decides: 3 or 4 gives Network, 13 or 14
                        // gives In/Software (e.g. -14,13), and anything else Unknown.
                        switch (denial.DenialMinorErr)
                        {
                            case 3:
                            case 4:
                                denial.DenialType = DenialType.Unknown;
                                denial.DenialCategory = DenialCategory.Network;
                                break;
                            case 13:
                            case 14:
                                denial.DenialType = DenialType.In;
                                denial.DenialCategory = DenialCategory.Software;
                                break;
                            default:
                                denial.DenialType = DenialType.Unknown;
                                denial.DenialCategory = DenialCategory.Unknown;
                                break;
                        }
                        break;

                    case -12:
                        // Minor 67 gives Security, the only use of that category; 75 gives
                        // Network; 68, 70 and 76 give In/Software.
                        switch (denial.DenialMinorErr)
                        {
                            case 67:
                                denial.DenialType = DenialType.Unknown;
                                denial.DenialCategory = DenialCategory.Security;
                                break;
                            case 75:
                                denial.DenialType = DenialType.Unknown;
                                denial.DenialCategory = DenialCategory.Network;
                                break;
                            case 68:
                            case 70:
                            case 76:
                                denial.DenialType = DenialType.In;
                                denial.DenialCategory = DenialCategory.Software; 
                                break;
                            default:
                                denial.DenialType = DenialType.Unknown;
                                denial.DenialCategory = DenialCategory.Unknown;
                                break;
                        }
                        break;

                    default:
                        denial.DenialType = DenialType.Unknown;
                        denial.DenialCategory = DenialCategory.Unknown;
                        break;
                }
            }
        }

    }
}
