/*
 * Groups log actions by user: the key stores the action's user name, and a usage counts as the
 * same group when vendor and feature match exactly and the user name matches ignoring case.
 */
using System;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupU : ActionGroupByKey
    {
        public string UserName;

        public ActionGroupU(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByUser;
            UserName = action.LogAction.UserName;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()},{UserName} ";
        }

        public override bool IsSameDupGroup(DAL.Domain.LicenseInUseHS usage)
        {
            if (base.IsSameDupGroup(usage) && UserName.Equals(usage.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is ActionGroupU)
            {
                // Equality also ignores case on user names, so keys for "USER1" and "user1" on the
                // same feature and vendor are equal.
                result = base.Equals(obj) && (obj as ActionGroupU).UserName.Equals(UserName, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}
