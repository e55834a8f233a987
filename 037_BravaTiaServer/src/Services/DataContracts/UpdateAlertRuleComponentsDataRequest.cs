/*
 * Carries one batch of edits to an alert rule's parts, scoped by RuleID. For both conditions and
 * destinations it lists the added items, the updated items and the integer IDs of the items to
 * delete.
 */
using System.ServiceModel;
using BravaTia.Shared.VO;
using BravaTia.Shared.Public;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class UpdateAlertRuleComponentsDataRequest : BaseRequest
    {
        public int RuleID { get; set; }
        public IList<AlertRuleCondition> AddedConditions { get; set; }
        public IList<AlertRuleCondition> UpdatedConditions { get; set; }
        public IList<int> DeletedConditions { get; set; }
        public IList<AlertRuleDestination> AddedDestinations { get; set; }
        public IList<AlertRuleDestination> UpdatedDestinations { get; set; }
        public IList<int> DeletedDestinations { get; set; }
    }
}
