/*
 * Maps router activity log rows to ActivityLog entities. Every column except ROUTER_ID is
 * nullable.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain.Router;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Mappings.Router
{
    public class ActivityLogMap : ClassMap<ActivityLog>
    {
        public ActivityLogMap()
        {
            Table(Tables.JALDEREN_ROUTER_ACTIVITY_LOGS);
            LazyLoad();

            Id(x => x.ID).GeneratedBy.Native("GEN_ROUTER_ACTIVITYLOG_ID").Column("ID");


            Map(x => x.TimestampUtc).Column("TIMESTAMP_UTC");
            Map(x => x.ActivityUID).Column("ACTIVITY_UID");
            Map(x => x.LogType).Column("LOG_TYPE").CustomType<RouterActivityLogType>();
            Map(x => x.UserIP).Column("USER_IP");
            Map(x => x.UserName).Column("USERNAME");
            Map(x => x.Workstation).Column("WORKSTATION");
            Map(x => x.TargetIP).Column("TARGET_IP");
            Map(x => x.TargetPort).Column("TARGET_PORT");
            Map(x => x.IsDeny).Column("IS_DENIED");
            
            // The router loads lazily through a proxy. Saving a log also saves or updates its
            // router, and inserts the router if it is not yet persisted.
            References(x => x.ParentRouter).Column("ROUTER_ID").Not.Nullable().LazyLoad().Cascade.SaveUpdate();

        }
    }
}
