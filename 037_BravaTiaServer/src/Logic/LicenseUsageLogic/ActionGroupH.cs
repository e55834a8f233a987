/*
 * Groups log actions by workstation: the key keeps the workstation name from the action, and a
 * usage counts as the same group only when vendor and feature match exactly and the workstation
 * matches without regard to case.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupH : ActionGroupByKey
    {
        public string Workstation;

        public ActionGroupH(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByWorkstation;
            Workstation = action.LogAction.WorkstationName;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()},{Workstation} ";
        }

        public override bool IsSameDupGroup(DAL.Domain.LicenseInUseHS usage)
        {
            if (base.IsSameDupGroup(usage) && Workstation.Equals(usage.Workstation, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            bool result = false;
            if (obj is ActionGroupH)
            {
                // Unlike IsSameDupGroup, equality here compares workstation names
                // case-sensitively, on top of the feature and vendor check in the base.
                result = base.Equals(obj) && (obj as ActionGroupH).Workstation == Workstation;
            }
            return result;
        }
    }
}
