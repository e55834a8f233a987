using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// FeatureVendorKey with spesific dupgrouprule.
    /// </summary>
    public class ActionGroupByKey : FeatureVendorKey
    {
        /// <summary>
        /// C'tor of ActionGroupByKey
        /// protected because should be inherited
        /// </summary>
        /// <param name="action">A orderedLogAction object which corresponded with specific dupGroup</param>
        protected ActionGroupByKey(OrderedLogAction action) : base(action)
        {
            Init(action.LogAction);
        }

        /// <summary>
        /// build a dupGroupKey
        /// first return a dupgroupkey based on the license dupgroup rule
        /// then return dupgroupkey based on the actionlog information
        /// </summary>
        /// <param name="licKey">license parent of the action</param>
        /// <param name="action">the action to build the dupkey</param>
        /// <returns></returns>
        public static ActionGroupByKey Create(FeatureVendorKey licKey, OrderedLogAction action)
        {
            ActionGroupByKey key = null;

            // first priority key is by license info key
            if (licKey.DupGroup == DupGroupConsts.GroupByNone)
            {
                key = new ActionGroupNone(action);
            }
            else if (licKey.DupGroup.HasFlag(DupGroupConsts.GroupByUserWorkstation)) // Based on FLEXlm 11.13.1 doc on FLEXlm Borrowing (http://www.softwarecompliance.it/Leggimi/Borrowing.pdf), page 7
            {

                key = new ActionGroupUH(action);
            }
            else if (licKey.DupGroup.HasFlag(DupGroupConsts.GroupByUser))
            {
                key = new ActionGroupU(action);
            }
            else if (licKey.DupGroup.HasFlag(DupGroupConsts.GroupByWorkstation))
            {
                key = new ActionGroupH(action);
            }
            else if (licKey.DupGroup.HasFlag(DupGroupConsts.GroupBySite))
            {
                key = new ActionGroupSite(action);
            }
            else if (licKey.DupGroup.HasFlag(DupGroupConsts.GroupByVendor))
            { // Not supported for FLEXlm, used for NetHasp DUPPVELProject
                key = new ActionGroupVendor(action);
            }
            else
            {
                // none was specified by the lickey so taking info from the action
                key = new ActionGroupUH(action);
            }

            return key;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return base.Equals(obj);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()}";
        }

        /// <summary>
        /// The base rule is an ordinal, case-sensitive match on vendor and feature name against the
        /// usage's parent license. Subclasses add their own fields on top of it.
        /// </summary>
        public virtual bool IsSameDupGroup(LicenseInUseHS usage)
        {
            if (Vendor.Equals(usage.ParentLicense.Vendor) && FeatureName.Equals(usage.ParentLicense.Name))
            {
                return true;
            }

            return false;
        }

        void Init(ILogAction action)
        {
        }
    }
}
