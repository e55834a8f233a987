/*
 * Maps a lightweight view of the groups table that keeps the default project as a raw
 * DEFAULT_PROJECT_ID value instead of an entity, so loading it never touches the projects table.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    public class GroupHeaderMap : ClassMap<GroupHeader>
    {
        public GroupHeaderMap()
        {
            Table(Tables.JALDEREN_GROUPS);
            // NHibernate issues no updates for instances of this class, so edits to a loaded
            // header are not saved.
            ReadOnly();
            Id(x => x.ID).GeneratedBy.Native("GEN_GROUP_ID");
            Map(x => x.GroupName, "NAME");
            Map(x => x.CreationSource, "SOURCE");
            Map(x => x.IsValid, "IS_VALID");
            Map(x => x.IsUsersGroup, "IS_USERS_GROUP");
            Map(x => x.IsComputersGroup, "IS_COMPUTERS_GROUP");
            Map(x => x.OriginalName, "ORIGINAL_NAME");
            Map(x => x.LastModified, "LAST_MODIFIED");
            Map(x => x.DefaultProjectId, "DEFAULT_PROJECT_ID");
        }
    }
}
