/*
 * Key for user, workstation and display grouping; it takes user and workstation from the action
 * and matches a usage on vendor and feature plus user and workstation ignoring case, while Display
 * plays no part in matching or in ToString.
 */
using System;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupUHD : ActionGroupByKey
    {
        public string UserName;
        public string Workstation;
        public string Display;

        public ActionGroupUHD(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByUserWorkstationDisplay;
            UserName = action.LogAction.UserName;
            Workstation = action.LogAction.WorkstationName;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()},{UserName},{Workstation} ";
        }

        /// <summary>
        /// Equals is not overridden, so two such keys compare equal on feature and vendor alone,
        /// even with different users.
        /// </summary>
        public override bool IsSameDupGroup(DAL.Domain.LicenseInUseHS usage)
        {
            if (base.IsSameDupGroup(usage) &&
                UserName.Equals(usage.UserName, StringComparison.OrdinalIgnoreCase) &&
                Workstation.Equals(usage.Workstation, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
