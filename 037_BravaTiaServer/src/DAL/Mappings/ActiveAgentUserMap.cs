/*
 * Maps ActiveAgentUser rows: a native-generated ID, activity timestamps, idle time and agent
 * version, plus lazy links to the owning user and computer.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class ActiveAgentUserMap : ClassMap<ActiveAgentUser>
    {
        public ActiveAgentUserMap()
        {
            Table(Tables.JALDEREN_ACTIVE_AGENT_USERS);

            LazyLoad();
			
			// Native uses the database's own identity strategy, and the named generator is used
			// where sequences apply.
			Id(x => x.ID).GeneratedBy.Native("GEN_ACTIVE_AGENT_USERS_ID");
						
			Map(x => x.RecentCycleInfoDate).Column("RECENT_CYCLE_INFO_DATE");
            Map(x => x.RecentProcessActivityDate).Column("RECENT_PROCESS_ACTIVITY_DATE");
			Map(x => x.LastHeartbit).Column("LAST_HEARTBIT");
            Map(x => x.UserIdleTime).Column("USER_IDLE_TIME");
            Map(x => x.AgentVersion).Column("AGENT_VERSION");

            // Both references load as proxies, so User and Computer hit the database only on first
            // access.
            References(x => x.User).Column("USER_ID").LazyLoad();
            References(x => x.Computer).Column("COMPUTER_ID").LazyLoad();            
        }        
    }
}
