namespace BravaTia.Server.VO.LDAP
{
    /// <summary>
    /// Marks a parsed LDAP UI request (LdapMessage*) that SyncManager processes.
    /// </summary>
    public interface ILdapMessage
    {
    }
}
