/*
 * Service response that carries the list of alert rule condition definitions next to the
 * BaseResponse fields.
 */
using BravaTia.Server.VO;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class AlertRuleConditionDefinitionsResponse : BaseResponse
    {
        public IList<AlertRuleConditionDefinition> RuleConditionDefinitions { get; set; }
    }
}
