/*
 * Site-wide grouping key: every usage counts as the same group whatever its vendor, feature, user
 * or workstation, and Equals reports true for any object, so all site keys collapse into one.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupSite : ActionGroupByKey
    {
        public ActionGroupSite(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupBySite;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()} ";
        }

        public override bool IsSameDupGroup(LicenseInUseHS usage)
        {
            return true;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return true;
        }
    }
}
