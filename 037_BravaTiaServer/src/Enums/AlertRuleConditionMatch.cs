/*
 * Ways an alert rule's conditions can be matched.
 */
namespace BravaTia.Server.Enums
{
    public enum AlertRuleConditionMatch
    {
        Any,
        All,
        Same,
        Different
    }
}
