/*
 * One weekday entry of an LDAP sync definition, with equality based on its Id alone.
 */
namespace BravaTia.Server.DAL.Domain
{
    public class ConfigLdapSyncDays
    {
        public virtual int Id { get; set; }

        public virtual ConfigLdapSyncDef LdapSyncDef { get; set; }

        public virtual string WeekDay { get; set; }

        /// <summary>
        /// Two instances are equal whenever their Ids match, even if WeekDay or LdapSyncDef differ,
        /// and the hash code agrees by returning the Id.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ConfigLdapSyncDays;
            if(other == null || Id != other.Id)
                return false;
            return true;
        }

        public override int GetHashCode()
        {
            return Id;
        }
    }
}
