extern alias tool;

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using SeltaNo.Shared.LicenseServerPlugin;
using Xunit;
using ConfigurationForm = tool::BravaTia.Server.ConfigurationForm;
using ServersPanel = tool::BravaTia.Server.Controls.ServersPanel;
using ToolAnalyzer = tool::BravaTia.Server.XmlAnalyzer;

namespace ConfigTool.Tests
{
    /// <summary>
    /// The tool as it runs: NorviTro.exe beside SeltaNo.exe, in an application domain whose base is the server's folder
    /// and whose configuration is NorviTro.exe.config (its probing path is what lets plug-ins find their libraries),
    /// started from that folder. This assembly is loaded there from its bytes, so its references resolve in that folder.
    /// </summary>
    public class ToolDomain : MarshalByRefObject
    {
        public static readonly string Folder = FindFolder();

        static string FindFolder()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "037_BravaTiaServer")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "037_BravaTiaServer", "bin", "Debug");
        }

        public static T Run<T>(Func<ToolDomain, T> call)
        {
            var domain = AppDomain.CreateDomain("NorviTro", null,
                new AppDomainSetup { ApplicationBase = Folder, ConfigurationFile = Path.Combine(Folder, "NorviTro.exe.config") });
            var directory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Folder;
            try
            {
                domain.Load(File.ReadAllBytes(typeof(ToolDomain).Assembly.Location));
                return call((ToolDomain)domain.CreateInstanceAndUnwrap(typeof(ToolDomain).Assembly.FullName, typeof(ToolDomain).FullName));
            }
            finally
            {
                Environment.CurrentDirectory = directory;
                AppDomain.Unload(domain);
            }
        }

        /// <summary>Opens the main window as Program does (it loads the plug-ins) and gives the types they brought.</summary>
        public string[] LoadedTypes()
        {
            using (new ConfigurationForm(new ToolAnalyzer("<ULM><MESSAGE type=\"GetConfigMessages\"/></ULM>"), "",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeltaNo.exe.config"), false, false))
            {
                return LMPluginsManager.LicenseManagersTypes.Keys.ToArray();
            }
        }
    }

    /// <summary>The main configuration window: its plug-ins and what it shows of the server's reply.</summary>
    [Collection("display")]
    public class ConfigurationFormTests
    {
        [Fact]
        public void Tool_loads_every_plugin_of_the_servers_list_with_its_own_configuration()
        {
            var listed = XDocument.Load(Path.Combine(ToolDomain.Folder, "LicenseServerPlugin.xml")).Root.Elements("Plugin")
                .SelectMany(p => ((string)p.Attribute("descriptors")).Split(','));

            Assert.Empty(listed.Except(ToolDomain.Run(tool => tool.LoadedTypes())));
        }

        [Fact]
        public void Window_shows_the_licence_server_of_the_reply()
        {
            // A zone of Mono's list (it lists no "UTC"); one licensed port for the one enabled server.
            var reply = new ToolAnalyzer("<ULM><MESSAGE type=\"GetConfigMessages\"/><LICENSING Number_of_Ports=\"1\"/>" +
                "<SERVERCONFIG id=\"1\" description=\"main\" timezone=\"Europe/Berlin\" enabled=\"1\" sampleRate=\"60\" is_triad=\"0\" licensemanager=\"FLEXlm\" " +
                "has_license_file=\"0\" server_side_sampling=\"1\"><HOST id=\"1\" hostname=\"lsnhost\" port=\"27555\"/></SERVERCONFIG>" +
                "<SERVERCONFIG id=\"2\" description=\"utc\" timezone=\"UTC\" enabled=\"0\" sampleRate=\"60\" is_triad=\"0\" licensemanager=\"FLEXlm\" " +
                "has_license_file=\"0\" server_side_sampling=\"1\"><HOST id=\"2\" hostname=\"utchost\" port=\"27556\"/></SERVERCONFIG></ULM>");
            using (var form = new ConfigurationForm(reply, "", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SeltaNo.exe.config"), false, false))
            {
                form.Show();
                var panel = (ServersPanel)typeof(ConfigurationForm).GetField("panelServers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                Control Get(string name) => (Control)typeof(ServersPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
                var grid = (DataGridView)Get("dataGridViewHosts");
                // The hosts grid edits on entering a cell: what its open editor holds is what the cell keeps.
                grid.EndEdit();

                Assert.True(((CheckBox)Get("chkEnabled")).Checked);
                Assert.Equal("Europe/Berlin", ((ComboBox)Get("cmbTimeZones")).SelectedValue);
                var host = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
                Assert.Equal("lsnhost", host.Cells["ColumnHostName"].Value);
                Assert.Equal(27555, host.Cells["ColumnPort"].Value);

                // A server whose zone Mono doesn't list shows none, not the zone of the server shown before it.
                var tree = (TreeView)Get("treeViewServers");
                tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text.StartsWith("utc"));
                Assert.Equal(-1, ((ComboBox)Get("cmbTimeZones")).SelectedIndex);
            }
        }
    }
}
