/*
 * One row of the permission lookup query: a resource, an entity and its type, and the stored
 * permission.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.ACL.Domain
{
    class PermissionEntity
    {
        public int ResourceID { get; set; }
        public ACLEntityType EntityType { get; set; }
        public int EntityID { get; set; }
        public ACLPermissionType IsAllowed { get; set; }
    }
}
