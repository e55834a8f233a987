/*
 * Serializable alert rule condition that CopyFrom fills field by field from the DAL domain
 * condition, including its parameters object and description.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
    [DataContract]
    public class AlertRuleCondition
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public AlertRuleConditionType Type { get; set; }
        /// <summary>
        /// Nullable, so a condition can carry no logical operator at all.
        /// </summary>
        [DataMember]
        public LogicalOperator? LogicalOperator { get; set; }
        [DataMember]
        public int Order { get; set; }
        [DataMember]
        public AlertRuleConditionParameters AlertRuleConditionParameters { get; set; }
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Reads every member of condition, so a null argument throws before any field is set.
        /// </summary>
        public void CopyFrom(DAL.Domain.AlertRuleCondition condition)
        {
            ID = condition.ID;
            Type = condition.Type;
            LogicalOperator = condition.LogicalOperator;
            Order = condition.Order;
            AlertRuleConditionParameters = condition.AlertRuleConditionParameters;
            Description = condition.Description;
        }
    }
}
