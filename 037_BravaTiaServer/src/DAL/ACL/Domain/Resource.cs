/*
 * An access-controlled resource with a name, description, default permission and optional server
 * ID; its properties are virtual so NHibernate can lazy-load it.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.ACL.Domain
{
    public class Resource
    {
        public virtual int ID { get; set; }
        public virtual string Name { get; set; }
        public virtual string Description { get; set; }
        public virtual ACLPermissionType DefaultPermission { get; set; }
        public virtual int? ServerID { get; set; }
    }
}
