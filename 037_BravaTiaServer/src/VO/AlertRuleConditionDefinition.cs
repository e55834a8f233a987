/*
 * Describes one alert rule condition type with flags for filter, conditional operator, notifying
 * involved users, ignoring notification mode and licensing.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    public class AlertRuleConditionDefinition
    {
        public AlertRuleConditionType Type { get; set; }
        public bool HasFilter { get; set; }
        public bool HasConditionalOperator { get; set; }
        public bool HasNotifyInvolvedUsers { get; set; }
        public bool IgnoreNotificationMode { get; set; }
        public bool IsLicensed { get; set; }
    }
}
