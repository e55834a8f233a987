using BravaTia.Shared.Enums;

namespace BravaTia.Server.Logic.LDAP
{
    /// <summary>
    /// The LDAP server kinds as ConfigLdapDomain.LdapServerType stores them (the LDAPServers
    /// value, as LdapMessageFactory writes it). IBM SecureWay has no LDAPServers member, so no
    /// stored domain carries its value.
    /// </summary>
    public static class LdapServerType
    {
        public const int MICROSOFT_ACTIVE_DIRECTORY = (int)LDAPServers.ActiveDirectory;
        public const int OPEN_DIRECTORY = (int)LDAPServers.OpenLDAP;
        public const int IBM_SECURE_WAY_AD = -1;
    }
}
