/*
 * Carries alert rule data over the service: one request names a rule by RuleID, one response
 * returns a RuleID with its conditions and destinations, another request wraps a whole AlertRule,
 * and responses return either a single ID or a list of rules.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class AlertRuleComponentsRequest:BaseRequest
    {
        public int RuleID { get; set; }
    }

    public class AlertRuleComponentsResponse:BaseResponse
    {
        public int RuleID { get; set; }
        public IList<AlertRuleCondition> Conditions { get; set; }
        public IList<AlertRuleDestination> Destinations { get; set; }
    }

    public class AlertRuleResponse : BaseResponse
    {
        public int ID { get; set; }
    }

    public class AlertRuleRequest : BaseRequest
    {
        public AlertRule Rule { get; set; }
    }

    public class AlertsRulesResponse : BaseResponse
    {
        public IList<AlertRule> Rules { get; set; }
    }
}
