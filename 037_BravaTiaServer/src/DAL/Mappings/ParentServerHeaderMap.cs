/*
 * Maps a minimal header of the license servers table with only its description and license manager
 * type, keyed by the ID column.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    class ParentServerHeaderMap : ClassMap<ParentServerHeader>
    {
        public ParentServerHeaderMap()
        {
            Table(Tables.JALDEREN_LICENSE_SERVERS);
            LazyLoad();
            Id(x => x.ID);
            Map(x => x.ParentServerDescription, "DESCRIPTION");
            Map(x => x.ParentServerLmType, "LICENSE_MANAGER");
        }
    }
}
