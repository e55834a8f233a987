/*
 * Drives the server panel of the configuration tool inside a shown form and checks its hosts grid
 * as the tree selection moves between two servers. Reflection reaches the panel's private tree and
 * grid. LoadData fills the tree, and each change of SelectedNode refills the grid from the
 * selected server's LMHosts. The test checks both the grid rows and the server objects, so the
 * grid's empty entry line must never be written back into a server's host list.
 */
extern alias tool;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BravaTia.Shared.Public;
using Xunit;
using ServersPanel = tool::BravaTia.Server.Controls.ServersPanel;
using ToolServer = tool::BravaTia.Server.VO.LicenseServerConfiguration;

namespace ConfigTool.Tests
{
    /// <summary>
    /// The licence-server page's hosts grid as servers are selected (LoadData, then the tree's selection fills the grid):
    /// a server without hosts offers the empty line to enter one, a non-triad server with its host offers none.
    /// </summary>
    [Collection("display")]
    public class HostsGridTests
    {
        /// <summary>
        /// Each (host, port) pair becomes one LMHostBase with ID 1. Passing no pairs gives an empty
        /// host list, which is the case that should show only the new-row line.
        /// </summary>
        static ToolServer Server(string description, params (string host, int port)[] hosts) => new ToolServer
        {
            ID = 1, Description = description, LicenseManagerType = "FLEXlm", Enabled = '1', IsTriad = '0', SampleRate = 60,
            TimeZone = "UTC", HasLicenseFile = '0', ServerSideSampling = '1', RelatedServersExist = '0', IsTokenEnabled = '0',
            LMHosts = hosts.Select(h => new LMHostBase { ID = 1, Hostname = h.host, Port = h.port }).ToList()
        };

        [Fact]
        public void Server_without_hosts_offers_a_line_for_one_after_a_server_with_its_host()
        {
            var main = Server("main", ("lic1", 27000));
            var added = Server("added");
            using (var form = new Form())
            {
                var panel = new ServersPanel(null);
                form.Controls.Add(panel);
                form.Show();
                // Both controls are private fields. If either field is renamed, GetField returns
                // null and the GetValue call throws before any assertion runs.
                var tree = (TreeView)typeof(ServersPanel).GetField("treeViewServers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
                var grid = (DataGridView)typeof(ServersPanel).GetField("dataGridViewHosts", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
                panel.LoadData(new List<ToolServer> { main, added });

                // No selection is made by the test here, so LoadData itself selected the first
                // server and filled the grid with its host.
                Assert.Same(main, tree.SelectedNode.Tag);
                Assert.Equal(new[] { "lic1" }, grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["ColumnHostName"].Value));
                // While the selected server has a host, adding rows is switched off, so the grid
                // offers no empty line.
                Assert.False(grid.AllowUserToAddRows);

                tree.SelectedNode = tree.Nodes[1];

                // The only row left is the new-row line, because the second server has no hosts.
                var line = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
                Assert.True(line.IsNewRow);
                // Changing the selection must leave both lists as they were: the first server
                // keeps its one host and the empty line adds nothing to the second.
                Assert.Equal("lic1", Assert.Single(main.LMHosts).Hostname);
                Assert.Empty(added.LMHosts);

                tree.SelectedNode = tree.Nodes[0];

                Assert.Equal(new[] { "lic1" }, grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow).Select(r => (string)r.Cells["ColumnHostName"].Value));
                // Going back to a server with a host takes the empty line away again.
                Assert.DoesNotContain(grid.Rows.Cast<DataGridViewRow>(), r => r.IsNewRow);
            }
        }
    }
}
