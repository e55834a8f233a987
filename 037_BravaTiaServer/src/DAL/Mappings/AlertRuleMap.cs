/*
 * Maps alert rules: a required name, a severity enum, frequency settings, last update and check
 * times, and an enabled flag. Conditions and destinations are child rows owned through RULE_ID.
 * They load lazily in their stored order and are saved or deleted with the rule.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    public class AlertRuleMap : ClassMap<AlertRule>
    {
        public AlertRuleMap()
        {
            Table(Tables.JALDEREN_ALERTS_RULES);

			LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ALERTS_RULES_ID").Column("ID");

            // NAME is required and limited to 100 characters in the generated schema.
            Map(x => x.Name).Column("NAME").Not.Nullable().Length(100);
            Map(x => x.Severity).Column("SEVERITY").CustomType<AlertSeverity>();
            Map(x => x.Frequency).Column("FREQUENCY").Length(20);
            Map(x => x.CustomFrequency).Column("CUSTOM_FREQUENCY").Length(1);
            Map(x => x.LastUpdateTime).Column("LAST_UPDATE_TIME");
            Map(x => x.LastCheckTime).Column("LAST_CHECK_TIME");
            Map(x => x.Enabled).Column("ENABLED");

            // OrderBy sorts by COND_ORDER in SQL when the collection loads, so conditions come
            // back in that order regardless of insert order.
            HasMany(x => x.Conditions).LazyLoad().KeyColumn("RULE_ID").Inverse()
                .Cascade.AllDeleteOrphan().OrderBy("COND_ORDER ASC");
            // Sorted by DEST_ORDER, and a destination removed from this bag is deleted on flush.
            HasMany(x => x.Destinations).LazyLoad().KeyColumn("RULE_ID").Inverse()
    			.Cascade.AllDeleteOrphan().OrderBy("DEST_ORDER ASC");
        }        
    }    
}
