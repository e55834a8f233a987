/*
 * Key for licenses that do not group duplicates: no usage ever counts as the same group, while
 * Equals reports true for any object, null included, so any two such keys are equal.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    public class ActionGroupNone : ActionGroupByKey
    {
        public ActionGroupNone(OrderedLogAction action)
            : base(action)
        {
            _dupGroup = Shared.Public.Enums.FLEXlmDupGroup.GroupByNone;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"{base.ToString()} ";
        }

        public override bool IsSameDupGroup(DAL.Domain.LicenseInUseHS usage)
        {
            return false;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return true;
        }
    }
}
