/*
 * Record linking an LDAP entry, by its unique id, to a BravaTia object, with the time it was last
 * synced.
 */
using System;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;

namespace BravaTia.Shared.VO.LDAP
{
    public class LdapEntity
    {        
        public virtual int Id { get; set; }
        private string _name;
        private string _ldapUniqueId;

        public virtual string Name 
        {
            get { return _name; }
            // Stored through the Truncate extension with a limit of 500; LdapUniqueId below uses
            // 900.
            set { _name = value.Truncate(500); }
        }

        public virtual string LdapUniqueId
        {
            get { return _ldapUniqueId; }
            set { _ldapUniqueId = value.Truncate(900); }
        }
        public virtual LdapEntityType EntityType { get; set; }
        public virtual BravaTiaObjectTypes BravatiaObjectType { get; set; }
        public virtual int? BravatiaObjectId { get; set; }
        public virtual DateTime LastSyncDate { get; set; }

        /// <summary>
        /// Lists only Id, Name, LdapUniqueId and EntityType, with a leading and trailing space.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                " Id:{0}, Name:{1}, LdapUniqueId:{2}, EntityType:{3} "
                , Id
                , Name
                , LdapUniqueId
                , EntityType
                );
        }
    }
}
