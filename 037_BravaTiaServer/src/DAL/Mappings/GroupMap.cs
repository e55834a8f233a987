/*
 * Maps the full group entity onto the groups table and links it to users, computers, parent groups
 * and projects through join tables. Only the parent-group link is owned here; the other three are
 * inverse, so their join rows are written from the other side.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
  public class GroupMap : ClassMap<Group>
  {
    public GroupMap()
    {
      Table(Tables.JALDEREN_GROUPS);
      LazyLoad();
      Id(x => x.ID).GeneratedBy.Native("GEN_GROUP_ID");
      Map(x => x.GroupName, "NAME").Length(100);
      Map(x => x.CreationSource, "SOURCE");
      Map(x => x.IsValid, "IS_VALID");
      Map(x => x.IsUsersGroup, "IS_USERS_GROUP");
      Map(x => x.IsComputersGroup, "IS_COMPUTERS_GROUP");
      Map(x => x.OriginalName, "ORIGINAL_NAME").Length(100);
      Map(x => x.LastModified, "LAST_MODIFIED");

      // Loaded together with the group and never proxied; saving a group leaves the project
      // untouched.
      References(x => x.DefaultProject).Column("DEFAULT_PROJECT_ID").LazyLoad(Laziness.False).Cascade.None();

      // Saving a group still saves or updates the users in this collection, but it does not add or
      // remove their join rows.
      HasManyToMany(x => x.Users)
        .Table(Tables.JALDEREN_GROUPS_USERS)
        .ParentKeyColumn("GROUP_ID")
        .ChildKeyColumn("USER_ID")
        .LazyLoad()
        .Cascade.SaveUpdate()
        .Inverse();

      // Loaded eagerly; this side writes the join rows, with this group as CHILD_ID and each
      // parent as PARENT_ID.
      HasManyToMany(x => x.ParentGroups)
        .Table(Tables.JALDEREN_GROUPS_RELATIONS)
        .ParentKeyColumn("CHILD_ID")
        .ChildKeyColumn("PARENT_ID")
        .Not.LazyLoad()
        .Cascade.None();

      HasManyToMany(x => x.Computers)
        .Table(Tables.JALDEREN_GROUPS_COMPUTERS)
        .ParentKeyColumn("GROUP_ID")
        .ChildKeyColumn("COMPUTER_ID")
        .LazyLoad()
        .Cascade.SaveUpdate()
        .Inverse();

      HasManyToMany(x => x.Projects)
        .Table(Tables.JALDEREN_PROJECTS_GROUPS)
        .ParentKeyColumn("GROUP_ID")
        .ChildKeyColumn("PROJECT_ID")
        .LazyLoad()
        .Cascade.None()
        .Inverse();
    }
  }
}
