/*
 * Maps permission definitions. Each row gives a name, a permission type, whether a value exists,
 * units, help text and whether the permission applies to all features.
 */
using FluentNHibernate.Mapping;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Mappings
{
    /// <summary>
    /// Опции прав доступа к лицензиям
    /// </summary>
    public class PermissionMap : ClassMap<Permission>
    {
        public PermissionMap()
        {
            Table(Tables.JALDEREN_OPTION_PERMISSIONS);
            LazyLoad();
            Id(x => x.ID)
                .GeneratedBy
                .Native("GEN_OPTION_PERMISSIONS_ID");

            Map(x => x.Name, "NAME");
            Map(x => x.PermType, "PERMISSION_TYPE");
            Map(x => x.IsValueExists, "VALUE_EXISTS");
            Map(x => x.Units, "UNITS");
            Map(x => x.Help, "HELP_STRING");
            // TableName and UnitsFieldName are stored as plain strings naming a table and a field,
            // and this mapping links neither of them to an entity.
            Map(x => x.TableName, "TABLE_NAME");
            Map(x => x.UnitsFieldName, "UNITS_FIELD_NAME");
            Map(x => x.ForAllFeatures, "FOR_ALL_FEATURES");
            
        }
    }
}
