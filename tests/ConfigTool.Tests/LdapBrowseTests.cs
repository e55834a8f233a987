/*
 * Checks the LDAP page's browse and unsaved-changes tracking by calling private members through
 * reflection. Each browse test first starts the local directory with the stubs script. It then
 * loads the tree through LdapSyncControl.LoadTree on a control built without its constructor. With
 * the right password, the tree is handed to an LdapBrowser to check the nodes it shows; a wrong
 * password must give no tree. The last test loads one domain into a fresh LdapConfigControl and
 * checks that editing a single field of a sync definition sets Changed.
 */
extern alias tool;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO.LDAP;
using Xunit;
using LdapBrowser = tool::BravaTia.Server.Controls.LDAP.LdapBrowser;
using LdapConfigControl = tool::BravaTia.Server.Controls.LDAP.LdapConfigControl;
using LdapSyncControl = tool::BravaTia.Server.Controls.LDAP.LdapSyncControl;

namespace ConfigTool.Tests
{
    /// <summary>
    /// The LDAP page's "Select..." browse (LdapSyncControl.LoadTree, then LdapBrowser.FillTree) against the slapd stand-in
    /// (stubs/ldap). The page itself opens only with the LDAP licence, so the test starts behind that check.
    /// </summary>
    [Collection("display")]
    public class LdapBrowseTests
    {
        /// <summary>
        /// Walks up from the test's base folder until it finds stubs/ldap/start.sh, runs that
        /// script with bash, and fails the test unless it exits with 0; each directory test calls
        /// it before reading.
        /// </summary>
        static void StartDirectory()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "ldap", "start.sh")))
            {
                dir = dir.Parent;
            }
            using (var start = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir.FullName, "stubs", "ldap", "start.sh")) { UseShellExecute = false }))
            {
                start.WaitForExit();
                Assert.Equal(0, start.ExitCode);
            }
        }

        static async Task<(bool, SeltaNo.Shared.Ldap.TreeNode)> LoadTree(LdapDomain domain)
        {
            // The control is created without running its constructor, so only what LoadTree itself
            // uses is present; suppressing the finalizer keeps this half-built control from being
            // finalized later.
            var control = (LdapSyncControl)FormatterServices.GetUninitializedObject(typeof(LdapSyncControl));
            GC.SuppressFinalize(control);
            // Invoke hands back the private method's Task as an object; it is cast back to the
            // tuple task and awaited, giving the pair of success flag and root node.
            return await (Task<(bool, SeltaNo.Shared.Ldap.TreeNode)>)typeof(LdapSyncControl)
                .GetMethod("LoadTree", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { domain });
        }

        /// <summary>
        /// DomainName holds host, port and base DN together; the password is the only part the
        /// tests vary.
        /// </summary>
        static LdapDomain Domain(string password) => new LdapDomain
        {
            DomainName = "127.0.0.1:3890/dc=example,dc=test", User = "cn=admin,dc=example,dc=test", Password = password,
            ServerType = LDAPServers.ActiveDirectory
        };

        [Fact]
        public async Task Browse_reads_the_directory_and_shows_its_containers()
        {
            StartDirectory();
            var domain = Domain("secret");

            var (ok, tree) = await LoadTree(domain);
            Assert.True(ok);
            // The directory returns children in no fixed order, so their paths are sorted before
            // they are compared.
            Assert.Equal(new[] { "/ou=Groups,dc=example,dc=test", "/ou=People,dc=example,dc=test" }, tree.Children.Select(c => c.Path).OrderBy(p => p));

            using (var browser = new LdapBrowser())
            {
                await browser.FillTree(domain, tree);

                var view = (TreeView)typeof(LdapBrowser).GetField("treeView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(browser);
                var root = Assert.Single(view.Nodes.Cast<System.Windows.Forms.TreeNode>());
                Assert.Equal("dc=example", root.Text);
                Assert.Equal(new[] { "ldap://127.0.0.1:3890/ou=Groups,dc=example,dc=test", "ldap://127.0.0.1:3890/ou=People,dc=example,dc=test" },
                    root.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => (string)n.Tag).OrderBy(t => t));
                Assert.Equal(new[] { "Groups", "People" }, root.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text).OrderBy(t => t));
                Assert.True(browser.IsFilled(domain));
            }
        }

        [Fact]
        public async Task Wrong_password_gives_no_tree()
        {
            StartDirectory();

            var (ok, tree) = await LoadTree(Domain("wrong"));

            Assert.False(ok);
            Assert.Null(tree);
        }

        // The page's unsaved-changes flag (LdapConfigControl.Changed, which decides whether Save sends the domains): a
        // sync definition whose only edit is its start hour, or its default-group setting, counts as changed.
        [Fact]
        public void Sync_edited_only_in_start_hour_or_default_group_is_a_change()
        {
            // Each edit gets its own page and domain, so a flag set by the first edit can't hide
            // whether the second one is noticed.
            foreach (Action<LdapSyncDefinition> edit in new Action<LdapSyncDefinition>[] { s => s.StartFrom = "07", s => s.SetDefaultGroup = true })
            {
                using (var page = new LdapConfigControl())
                {
                    var domain = Domain("secret");
                    domain.SyncDefinitions.Add(new LdapSyncDefinition { Name = "people", StartNodePath = "LDAP://127.0.0.1:3890/ou=People,dc=example,dc=test" });
                    typeof(LdapConfigControl).GetMethod("LoadData", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { new List<LdapDomain> { domain } });
                    // Loading alone must leave the flag clear, or the later true would prove
                    // nothing.
                    Assert.False(page.Changed);

                    // The edit goes to the first sync definition in the page's private working
                    // list, reached by reflection.
                    var working = (IList<LdapDomain>)typeof(LdapConfigControl).GetField("_workingConfigLdapDomainList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(page);
                    edit(working[0].SyncDefinitions[0]);
                    Assert.True(page.Changed);
                }
            }
        }
    }
}
