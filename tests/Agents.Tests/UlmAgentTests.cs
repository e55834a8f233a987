/*
 * Drives the ULM tray agent end to end. The fixture starts a TcpServer on a free port that parses
 * and records each message it receives. It writes that port, the server address and a second free
 * port for the agent's own listener into the agent's settings, then builds the agent on a
 * UiThread. Tests post ULM messages to the ULM_AGENT window as an extension would and poll the
 * recorded messages. They also push a message to the agent's port with a TcpClient and reach
 * private handlers and fields by reflection. The assembly attribute in Harness keeps this class
 * from running in parallel with the BravaTia tests, which use the same window title.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml;
using QuadeVex.BravaTia.Shared;
using QuadeVex.ULM.Client;
using QuadeVex.ULM.Client.Properties;
using QuadeVex.ULM.Shared.Enums;
using Xunit;
using UlmServer = QuadeVex.BravaTia.Shared.TcpLib.TcpServer;

namespace Agents.Tests
{
    /// <summary>
    /// The ULM Client as Program.Main starts it, with the ULM server's receiving side (TcpLib.TcpServer, as the legacy
    /// QuadeVex.ULM server listens) on a free port, and the agent listening on another.
    /// </summary>
    public sealed class UlmAgentFixture : IDisposable
    {
        /// <summary>
        /// Filled from the server's receive callback and read by tests on other threads, always
        /// under its own lock.
        /// </summary>
        private readonly List<XmlDocument> _received = new List<XmlDocument>();
        // The ULM server's listener, held as the server holds it.
        private readonly UlmServer _server = new UlmServer();

        /// <summary>
        /// The server listens before its port is written into the settings, and the settings are in
        /// place before the UiThread builds the agent's context.
        /// </summary>
        public UlmAgentFixture()
        {
            Desktop.Start();
            int serverPort = TestPorts.FreePort();
            _server.OnDataReceived += delegate (object sender, string message)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(message);
                lock (_received)
                {
                    _received.Add(xml);
                }
            };
            _server.Listen(serverPort, 10);
            AgentPort = TestPorts.FreePort();
            // As the first-run ConfigurationForm leaves them.
            Settings.Default["server_ip"] = "127.0.0.1";
            Settings.Default["server_port"] = serverPort;
            Settings.Default["port"] = AgentPort;
            Agent = new UiThread(() => new AgentApplicationContext());
        }

        public UiThread Agent { get; private set; }
        public int AgentPort { get; private set; }

        /// <summary>
        /// Parses each recorded message's type case-insensitively into the ULM enum and returns the
        /// matches as a new list taken under the lock.
        /// </summary>
        public List<XmlDocument> Received(MessageTypes type)
        {
            lock (_received)
            {
                return _received.Where(m => (MessageTypes)Enum.Parse(typeof(MessageTypes),
                    ((XmlElement)m.SelectSingleNode("/ULM/MESSAGE")).GetAttribute("type"), true) == type).ToList();
            }
        }

        public void Dispose()
        {
            Agent.Dispose();
        }
    }

    public class UlmAgentTests : IClassFixture<UlmAgentFixture>
    {
        private readonly UlmAgentFixture _f;

        public UlmAgentTests(UlmAgentFixture fixture)
        {
            _f = fixture;
        }

        [Fact]
        public void ImAlive_ReachesTheUlmServer_WithTheListeningPortAndIdleTime()
        {
            // The agent sends its first alive message without being asked; the test waits for it.
            Assert.True(Desktop.WaitUntil(() => _f.Received(MessageTypes.ImAlive).Count > 0));
            XmlDocument alive = _f.Received(MessageTypes.ImAlive)[0];
            Assert.Equal(Dns.GetHostName(), ((XmlElement)alive.SelectSingleNode("/ULM/SENDER")).GetAttribute("hostname"));
            // The agent must tell the server which port it listens on, the AgentPort written by
            // the fixture.
            Assert.Equal(_f.AgentPort.ToString(), alive.SelectSingleNode("/ULM/MESSAGE/PARAM[@type='listenport']").InnerText);
            Assert.True(int.Parse(alive.SelectSingleNode("/ULM/MESSAGE/PARAM[@type='useridletime']").InnerText) >= 0);
        }

        [Fact]
        public void PushedResult_ArrivesOnTheListeningPort_AndReachesTheExtension()
        {
            int pid = Process.GetCurrentProcess().Id;
            // The window titled with this process's id is where the agent is expected to deliver
            // messages whose TARGET names this process.
            List<string> extension = _f.Agent.ExtensionWindow("BRAVATIA_EXT_" + pid);

            // The extension's cycle info goes to the server with the host.
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", "<ULM><SENDER process_id=\"" + pid + "\" process_name=\"ArcMap\" /><MESSAGE type=\"LICENSE\">" +
                "<PARAM type=\"product\">ARC/INFO</PARAM><PARAM type=\"idletime\">12</PARAM></MESSAGE></ULM>"));
            // The extension sends LICENSE, and the server is expected to receive it as CYCLE_INFO.
            // Last() skips any CYCLE_INFO messages from earlier tests.
            Assert.True(Desktop.WaitUntil(() => _f.Received(MessageTypes.CYCLE_INFO).Count > 0));
            XmlElement sender = (XmlElement)_f.Received(MessageTypes.CYCLE_INFO).Last().SelectSingleNode("/ULM/SENDER");
            Assert.Equal(pid.ToString(), sender.GetAttribute("process_id"));
            Assert.Equal(Dns.GetHostName(), sender.GetAttribute("hostname"));

            // The server pushes its policy to the agent's port, as QuadeVex.ULM.Server's SendMessageToAgent does.
            string policy = "<ULM><TARGET process_id=\"" + pid + "\" process_name=\"ArcMap\" /><MESSAGE type=\"POLICY\"><PARAM type=\"cycletime\">60000</PARAM></MESSAGE></ULM>";
            QuadeVex.ULM.Shared.TcpLib.TcpClient client = new QuadeVex.ULM.Shared.TcpLib.TcpClient();
            client.Connect("127.0.0.1", _f.AgentPort);
            Assert.True(client.Send(policy));
            client.Disconnect();
            Assert.True(Desktop.WaitUntil(() => { lock (extension) { return extension.Contains(policy); } }));
        }

        [Fact]
        public void ClosedApplication_AppearsUnderRecentlyClosed()
        {
            // The reason is taken from the BravaTia enum's APPLICATION_CLOSING value; the closing
            // time is the ceiling of Tools.Date2Num for now.
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", "<ULM><SENDER process_id=\"" + Process.GetCurrentProcess().Id + "\" process_name=\"ArcMap\" />" +
                "<MESSAGE type=\"CLOSE_VIA_EXTENSION\"><PARAM type=\"docpath\">C:\\maps\\parcels.mxd</PARAM><PARAM type=\"reason\">" + QuadeVex.BravaTia.Shared.Enums.ShutdownReasons.APPLICATION_CLOSING + "</PARAM>" +
                "<PARAM type=\"executablepath\">C:\\ArcGIS\\Bin\\ArcMap.exe</PARAM><PARAM type=\"closingtime\">" + Math.Ceiling(Tools.Date2Num(DateTime.Now)) + "</PARAM></MESSAGE></ULM>"));
            Assert.True(Desktop.WaitUntil(() => QuadeVex.ULM.Client.Main.RecentlyClosedProjects.Values.Any(p => p.DocumentPath == "C:\\maps\\parcels.mxd")));
            // The close is expected to reach the server as a RecentlyClosedProcess message.
            Assert.True(Desktop.WaitUntil(() => _f.Received(MessageTypes.RecentlyClosedProcess).Count > 0));

            _f.Agent.Invoke(() => Desktop.Call(_f.Agent.Context, "showContextMenuItem_Click", null, EventArgs.Empty));
            Form main = Desktop.Field<Form>(_f.Agent.Context, "mainForm");
            try
            {
                ListViewItem row = _f.Agent.Invoke(() => Desktop.Field<ListView>(main, "listViewEvents").Items[0]);
                Assert.Equal("C:\\maps\\parcels.mxd", row.SubItems[1].Text);
            }
            finally
            {
                _f.Agent.Invoke(main.Close);
            }
        }

        [Fact]
        public void About_ShowsTheAgentAndItsVersion()
        {
            // BeginInvoke lets the handler keep the UI thread busy, for example while a dialog is
            // open, without blocking the test.
            _f.Agent.BeginInvoke(() => Desktop.Call(_f.Agent.Context, "aboutStripMenuItem_Click", null, EventArgs.Empty));
            // Searches Application.OpenForms on the UI thread for an AboutBravaTia form; the
            // result is null until it is shown.
            Func<Form> about = () => _f.Agent.Invoke(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form is AboutBravaTia));
            Assert.True(Desktop.WaitUntil(() => about() != null));
            Form shown = about();
            // Joins the texts of the form's direct child controls with newlines, so both
            // assertions can search one string.
            string text = _f.Agent.Invoke(() => string.Join("\n", shown.Controls.Cast<Control>().Select(c => c.Text)));
            // The form is closed before the assertions, so a failed assertion does not leave it
            // open on the shared agent.
            _f.Agent.Invoke(shown.Close);
            Assert.Contains("BravaTia", text);
            Assert.Contains(typeof(AboutBravaTia).Assembly.GetName().Version.ToString(), text);
        }
    }
}
