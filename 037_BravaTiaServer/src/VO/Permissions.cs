/*
 * Holds the permission objects for an OptFileID: entities as ID and name pairs, a save request
 * split by entity kind, and a read request with its response row.
 */
using BravaTia.Server.Enums;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class PermissionEntity
    {
        public int EntityID { get; set; }
        public string EntityName { get; set; }
    }

    /// <summary>
    /// Pairs each entity list with its own Changed flag, for users, groups, hosts, host groups and
    /// IPs.
    /// </summary>
    public class SaveAllPermissionsRequest
    {
        public int OptFileID { get; set; }
        public bool IncludeAll { get; set; }

        public bool UsersChanged { get; set; }
        public List<PermissionEntity> Users { get; set; }

        public bool GroupsChanged { get; set; }
        public List<PermissionEntity> Groups { get; set; }

        public bool HostsChanged { get; set; }
        public List<PermissionEntity> Hosts { get; set; }

        public bool HostGroupsChanged { get; set; }
        public List<PermissionEntity> HostGroups { get; set; }

        public bool IPsChanged { get; set; }
        public List<PermissionEntity> IPs { get; set; }
    }



    /// <summary>
    /// Asks for one kind of permission entity, chosen by PermissionsType, for a given OptFileID.
    /// </summary>
    public class AllPermissionsRequest
    {
        public int OptFileID { get; set; }
        public bool IncludeAll { get; set; }
        public OptionEntityType PermissionsType { get; set; }
    }

    public class AllPermissionsResponse
    {
        public string EntityName { get; set; }
        public int ID { get; set; }
    }
}
