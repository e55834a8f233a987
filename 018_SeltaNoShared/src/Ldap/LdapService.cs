/*
 * Chooses an LDAP implementation once, in the constructor, from the domain's server type, then
 * forwards every ILdapService call to it unchanged.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using SeltaNo.Shared.Ldap;
using log4net;

namespace SeltaNo.Shared.Ldap
{
    public class LdapService : ILdapService
    {
        /// <summary>
        /// Fixed for the lifetime of this object, so changing the domain's server type afterwards
        /// does not switch an existing instance.
        /// </summary>
        private readonly ILdapService _ldapImplementation;

        public LdapService(ILog log, LdapDomain domain, LdapSyncDefinition ldapSyncDefinition =  null)
        {
            // ActiveDirectory servers get LdapDirectoryEntry and every other server type gets
            // LdapEDirectory. The log, domain and optional sync definition are passed to whichever
            // one is built.
            _ldapImplementation = domain.ServerType == LDAPServers.ActiveDirectory? new LdapDirectoryEntry(log, domain, ldapSyncDefinition) : new LdapEDirectory(log, domain, ldapSyncDefinition);

        }

        public  bool  CheckConnection(string path = null)
        {
            return _ldapImplementation.CheckConnection(path);
        }

        public TreeNode  GetTree(string path)
        {
            return _ldapImplementation.GetTree(path);
        }

        public Task<List<LdapElement>> FindUsers(string[] usernames)
        {
            return _ldapImplementation.FindUsers(usernames);
        }

        public Task<List<LdapElement>> FindComputers(string[] computerNames)
        {
            return _ldapImplementation.FindComputers(computerNames);
        }

        public Task<LdapElement> FindObject(string dbEntityPath)
        {
            return _ldapImplementation.FindObject(dbEntityPath);
        }
    }
}
