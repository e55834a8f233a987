/*
 * Maps running agent processes: process id and name, workstation, session, and UTC start, idle and
 * heartbeat times. Loading a process also loads its user, join-fetched, and its product rows,
 * eagerly.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class AgentProcessMap : ClassMap<AgentProcess>
    {
        public AgentProcessMap()
        {
            Table(Tables.JALDEREN_AGENT_PROCESSES);

            LazyLoad();
			
			Id(x => x.ID).GeneratedBy.Native("GEN_PROCESS_ID");
      
            Map(x => x.IdleTime).Column("IDLE_TIME");
            Map(x => x.IdleStartTimeUTC).Column("IDLE_START_TIME");
            Map(x => x.LastHeartbeatUTC).Column("LAST_HEARTBIT");
            Map(x => x.ProcessID).Column("PROCESS_ID");
            Map(x => x.ProcessName).Column("PROCESS_NAME");
            Map(x => x.SessionID).Column("SESSION_ID");
            Map(x => x.StartTimeUTC).Column("START_TIME");
            Map(x => x.Workstation).Column("COMPUTER_HOSTNAME");
            
            // Cascade.None means saving or deleting a process never writes the user row.
            References(x => x.ProcessUser).Column("USER_ID").Fetch.Join().Not.LazyLoad().Cascade.None();

            // Products are keyed by PROCESS_ID and owned on the product side (Inverse). They are
            // deleted when removed from the bag or when their process is deleted.
            HasMany(x => x.Products).AsBag().Not.LazyLoad().KeyColumn("PROCESS_ID").Inverse().Cascade.AllDeleteOrphan();
        }        
    }
}
