/*
 * DTO placing an LDAP entity at a `Path` in one sync. `Parent` points to the enclosing placement,
 * or is null at the top.
 */
namespace BravaTia.Server.Logic.LDAP.Dto
{
    public class LdapSyncEntityDto
    {
        public string Path { get; set; }
        public LdapSyncEntityDto Parent { get; set; }
        public LdapEntityDto Entity { get; set; }
        public bool ShouldBeSync { get; set; }
        public System.DateTime LastSyncDate { get; set; }
    }
}
