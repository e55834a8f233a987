/*
 * Maps one condition of an alert rule, linked back lazily through RULE_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    public class AlertRuleConditionMap : ClassMap<AlertRuleCondition>
    {
        public AlertRuleConditionMap()
        {
            Table(Tables.JALDEREN_ALERTS_RULES_CONDITIONS);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_ALRTS_RLS_CNDTNS_ID").Column("ID");

            References(x => x.Rule).Column("RULE_ID").LazyLoad();
            Map(x => x.Type).Column("TYPE_ID").CustomType<AlertRuleConditionType>();
            // COND_ORDER is the sort key that AlertRuleMap uses to order a rule's conditions.
            Map(x => x.Order).Column("COND_ORDER");
            Map(x => x.LogicalOperator).Column("LOGICAL_OPERATOR").CustomType<LogicalOperator>();
            // Length 1000 sets the column size used when the schema is generated from this
            // mapping.
            Map(x => x.ParametersString).Column("PARAMETERS").Length(1000);
        }        
    }
}
