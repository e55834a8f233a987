/*
 * Flat DTO for an LDAP entity, holding its type, last sync time and sync flag, and linking to a
 * BravaTia user or group through `BravatiaObjectType` and the nullable `BravatiaObjectId`.
 */
using BravaTia.Shared.Enums;


namespace BravaTia.Server.Logic.LDAP.Dto
{
    public class LdapEntityDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string LdapUniqueId { get; set; }
        public LdapEntityType EntityType { get; set; }

        public BravaTiaObjectTypes BravatiaObjectType { get; set; }

        //BravaTia group id or user id
        public int? BravatiaObjectId { get; set; }
        public System.DateTime LastSyncDate { get; set; }
        public bool ShouldBeSync { get; set; }
    }
}
