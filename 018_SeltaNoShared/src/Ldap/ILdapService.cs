/*
 * Operations against an LDAP directory: a connection check, browsing a tree from a path, and
 * lookups of users, computers or one object.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SeltaNo.Shared.Ldap
{
    public interface ILdapService
    {
        bool CheckConnection( string path = null);


        TreeNode GetTree(string path);

        Task<List<LdapElement>> FindUsers(string[] usernames);

        Task<List<LdapElement>> FindComputers(string[] computerNames);

        Task<LdapElement> FindObject(string dbEntityPath);
    }
}
