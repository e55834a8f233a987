using System.Linq;
using System.Threading.Tasks;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using log4net;
using SeltaNo.Shared.Ldap;
using Xunit;

// Active Directory path (System.DirectoryServices) against the slapd stand-in in stubs/ldap.
public class LdapTests
{
    static LdapService Service(string password) => new LdapService(LogManager.GetLogger(typeof(LdapTests)),
        new LdapDomain { DomainName = "127.0.0.1:3890", User = "cn=admin,dc=example,dc=test", Password = password, ServerType = LDAPServers.ActiveDirectory },
        new LdapSyncDefinition { UsernameAttribute = "uid", StartNodePath = "LDAP://127.0.0.1:3890/dc=example,dc=test" });

    [Fact]
    public async Task ReadsUsersAndGroupsOfTheDirectory()
    {
        Stubs.Start("ldap");
        var service = Service("secret");
        Assert.True(service.CheckConnection("dc=example,dc=test"));

        // Three names are asked for but only two come back, so a name missing from the directory
        // is dropped rather than failing the lookup; paths are DNs with a leading slash.
        var users = await service.FindUsers(new[] { "alice", "bob", "carol" });
        Assert.Equal(new[] { "alice@example.test", "bob@example.test" }, users.Select(u => u.GetValues("mail").Single()).OrderBy(m => m));
        Assert.Equal("/cn=alice,ou=People,dc=example,dc=test", users.Single(u => u.Name == "alice").Path);

        var tree = service.GetTree("dc=example,dc=test");
        var groups = tree.Children.Single(c => c.Path == "/ou=Groups,dc=example,dc=test");
        var engineers = Assert.Single(groups.Children);
        Assert.Equal("/cn=engineers,ou=Groups,dc=example,dc=test", engineers.Path);
        Assert.Equal(2, engineers.GetValues("member").Length);

        Assert.False(Service("wrong").CheckConnection("dc=example,dc=test"));
    }
}
