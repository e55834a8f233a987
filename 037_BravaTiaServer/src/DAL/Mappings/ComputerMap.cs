/*
 * Maps Computer with hostname and IP, a lazy bag of active agent users keyed by COMPUTER_ID, and
 * lazy many-to-many computer groups.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class ComputerMap : ClassMap<Computer>
	{
        public ComputerMap()
        {
			this.Table(Tables.JALDEREN_COMPUTERS);
			LazyLoad();

			Id(x => x.ID).GeneratedBy.Native("GEN_JALDEREN_COMPUTERS_ID");
			Map(x => x.Hostname, "HOSTNAME");
			Map(x => x.IP, "IP");

			HasMany(x => x.ActiveAgentUsers).KeyColumn("COMPUTER_ID").AsBag().LazyLoad();

			// The group link goes through the groups-computers join table; Cascade.None leaves
			// group rows themselves unsaved.
			HasManyToMany(x => x.ComputerGroups)
                .Cascade.None()
                .Table(Tables.JALDEREN_GROUPS_COMPUTERS)
				.ParentKeyColumn("COMPUTER_ID")
				.ChildKeyColumn("GROUP_ID")
                .LazyLoad();
        }
    }
}
