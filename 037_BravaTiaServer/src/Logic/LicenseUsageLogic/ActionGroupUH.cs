/*
 * Groups log actions by the pair of user and workstation, the grouping Create also picks when a
 * license names none of the other rules it checks. A usage joins the group only when vendor and
 * feature match exactly and both user and workstation match ignoring case; Equals applies the same
 * case-insensitive comparison.
 */
using System;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Based on FLEXlm 11.13.1 doc on FLEXlm Borrowing (http://www.softwarecompliance.it/Leggimi/Borrowing.pdf), page 7
    /// </summary>
    public class ActionGroupUH : ActionGroupByKey
    {
        public string UserName;
        public string Workstation;

        public ActionGroupUH(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByUserWorkstation;
            UserName = action.LogAction.UserName;
            Workstation = action.LogAction.WorkstationName;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()},{UserName},{Workstation} ";
        }

        public override bool IsSameDupGroup(LicenseInUseHS usage)
        {
            // All three conditions must hold: user "u1" on "WS-A" matches a usage by "U1" on
            // "ws-a" but not one by "u1" on "WS-B".
            if (base.IsSameDupGroup(usage) &&
                UserName.Equals(usage.UserName, StringComparison.OrdinalIgnoreCase) &&
                Workstation.Equals(usage.Workstation, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is ActionGroupUH)
            {
                result = base.Equals(obj) && (obj as ActionGroupUH).UserName.Equals(UserName, StringComparison.OrdinalIgnoreCase)
                                          && (obj as ActionGroupUH).Workstation.Equals(Workstation, StringComparison.OrdinalIgnoreCase);
            }
            return result;
        }
    }
}
