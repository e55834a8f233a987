/*
 * Maps how an alert rule delivers: order, destination type, address, time pattern, one-character
 * flags and a custom title. Users and servers are linked through separate join tables, each keyed
 * by DESTINATION_ID, and both sets load lazily.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Mappings
{
    public class AlertRuleDestinationMap : ClassMap<AlertRuleDestination>
    {
        public AlertRuleDestinationMap()
        {
            Table(Tables.JALDEREN_ALERTS_RULES_DESTINATIONS);

            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_ALRTS_RLS_DSTNTNS_ID").Column("ID");

            // A destination must have a rule. Because the rule's Destinations collection is
            // inverse, this reference is what writes RULE_ID.
            References(x => x.Rule).Column("RULE_ID").Not.Nullable().LazyLoad();
            Map(x => x.Order).Column("DEST_ORDER");
            Map(x => x.Type).Column("TYPE_ID").CustomType<AlertRuleDestinationType>();
            Map(x => x.Address).Column("ADDRESS").Length(1000);
            Map(x => x.TimePattern).Column("TIME_PATTERN").Length(20);
            // CUSTOM_PATTERN, SUPPRESS_DUPLICATES and INCLUDE_INVOLVED_USERS are all one-character
            // columns.
            Map(x => x.CustomPattern).Column("CUSTOM_PATTERN").Length(1);
            Map(x => x.SuppressDuplicates).Column("SUPPRESS_DUPLICATES").Length(1);
            Map(x => x.IncludeInvolvedEntities).Column("INCLUDE_INVOLVED_USERS").Length(1);
            Map(x => x.CustomTitle).Column("CUSTOM_TITLE").Length(200);

            //mtm users
            HasManyToMany(x => x.Users)
                .Table(Tables.JALDEREN_ALERTS_RULES_DEST_USERS)
                .ParentKeyColumn("DESTINATION_ID")
                .ChildKeyColumn("USER_ID")
                .LazyLoad();
            //mtm servers
            HasManyToMany(x => x.Servers)
                .Table(Tables.JALDEREN_ALERTS_RULES_DEST_SERVERS)
                .ParentKeyColumn("DESTINATION_ID")
                .ChildKeyColumn("SERVER_ID")
                .LazyLoad();
        }        
    }
}
