/*
 * Maps router group instructions, each holding a client IP range, a listener port and protocol,
 * target hosts, flags and optional names. Each instruction is tied to one group by GROUP_ID.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings.Router
{
    public class RouteInstructionMap : ClassMap<RouteInstruction>
    {
        public RouteInstructionMap()
        {
            Table(Tables.JALDEREN_ROUTER_GROUP_INSTRUCTIONS);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTE_INSTRUCTION_ID").Column("ID");
            Map(x => x.ClientIPStart).Column("CLIENT_IP_START").Not.Nullable();
            Map(x => x.ClientIPEnd).Column("CLIENT_IP_END").Not.Nullable();
            Map(x => x.ListenerPort).Column("LISTENER_PORT").Not.Nullable();
            Map(x => x.ListenerPortProtocol).Column("LISTENER_PORT_PROTOCOL").CustomType<RouterListenerPortProtocol>().Not.Nullable();
            Map(x => x.TargetHosts).Column("TARGET_HOST").Not.Nullable();
            // These defaults only shape the generated schema. An NHibernate insert still writes
            // the property's own value, so the column defaults apply only to rows inserted by
            // other means.
            Map(x => x.IsDeny).Column("IS_DENIED").Default("0");
            Map(x => x.IsEnabled).Column("ENABLED").Default("1");
            Map(x => x.IsLicensed).Column("LICENSED").Default("1");
            Map(x => x.TimePattern).Column("TIME_PATTERN");
            Map(x => x.ApplicationName).Column("APPLICATION_NAME");
            Map(x => x.EntityName).Column("ENTITY_NAME");


            References(x => x.ParentGroup).Column("GROUP_ID").Not.Nullable().LazyLoad();
        }
    }
}
