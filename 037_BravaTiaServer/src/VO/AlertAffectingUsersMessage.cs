/*
 * Pairs a message text and a user name with an alert rule condition type.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    public class AlertAffectingUsersMessage
    {
        public AlertRuleConditionType ConditionType { get; set; }
        public string Message { get; set; }
        public string UserName { get; set; }
    }
}
