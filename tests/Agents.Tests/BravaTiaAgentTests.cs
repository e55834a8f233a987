/*
 * Drives the BravaTia tray agent end to end. A class fixture starts an HttpReceiver on a free
 * port, points the agent's settings at it and builds the agent's ApplicationContext on a UiThread.
 * The receiver answers each request according to its message type. Tests reach the agent's private
 * fields and handlers by reflection through Desktop, post window messages to ULM_AGENT as an
 * extension would, and poll with Desktop.WaitUntil until the expected effect shows. That effect
 * can appear in the receiver's recorded requests, the agent's state or an extension window's list.
 * xUnit shares one fixture across the class, so tests that change Policy, CycleReply or the
 * agent's requestor put them back in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using QuadeVex.BravaTia.Client;
using QuadeVex.BravaTia.Client.Properties;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Shared.HttpLib;
using Xunit;

namespace Agents.Tests
{
    /// <summary>
    /// The BravaTia Client as Program.Main starts it (after the first-run configuration), against a receiver in place
    /// of the legacy QuadeVex.BravaTia server's agent listener that answers as that server does (replies recorded from it).
    /// </summary>
    public sealed class BravaTiaAgentFixture : IDisposable
    {
        /// <summary>
        /// Policy reply that leaves every option shown and sends an empty unreported software list.
        /// It is the reply to alive messages until a test changes Policy, and tests restore it
        /// afterwards.
        /// </summary>
        public const string FullPolicy = "<ULM><MESSAGE type=\"GETAGENTPOLICY\"><PARAM type=\"islightversion\">False</PARAM><PARAM type=\"hideagentexitoption\">False</PARAM><PARAM type=\"hideagentconfigoption\">False</PARAM><PARAM type=\"hideagentserverqueryoption\">False</PARAM><PARAM type=\"unreportedsoftwarelist\"></PARAM></MESSAGE></ULM>";

        /// <summary>
        /// Desktop.Start runs before anything else, so DISPLAY and the temp XDG folders are set
        /// before Settings or any window is touched. The settings are written before the UiThread
        /// builds the context, so the context is created with the receiver's address and port
        /// already in place.
        /// </summary>
        public BravaTiaAgentFixture()
        {
            Policy = FullPolicy;
            CycleReply = "MT_CHECKOUTRESPONSE";
            // The receiver starts listening here, so Server.Port is known before it is written
            // into the settings.
            Server = new HttpReceiver(Answer);
            Desktop.Start();
            Settings.Default.server_ip = "127.0.0.1";
            Settings.Default.server_port = Server.Port;
            Agent = new UiThread(() => new AgentApplicationContext());
        }

        public HttpReceiver Server { get; private set; }
        public UiThread Agent { get; private set; }
        /// <summary>
        /// Read by Answer on the receiver's thread at each AgentAlive request, so a change takes
        /// effect with the agent's next alive message.
        /// </summary>
        public string Policy { get; set; }
        /// <summary>
        /// Message type written into the reply to CycleInfo requests; tests switch it to REJECT and
        /// back.
        /// </summary>
        public string CycleReply { get; set; }

        /// <summary>
        /// Runs on the receiver's listener thread once per request and picks the reply from the
        /// request's type as parsed by TypeOf; any other type gets the ErrorMessage reply. Only the
        /// CycleInfo case reads the SENDER element: it echoes that element's process_id and
        /// process_name in TARGET. For example, a request from process 4242 named ArcMap gets
        /// TARGET process_id="4242" process_name="ArcMap".
        /// </summary>
        private string Answer(XmlDocument request)
        {
            XmlElement sender = (XmlElement)request.SelectSingleNode("/ULM/SENDER");
            switch (HttpReceiver.TypeOf(request))
            {
                case MessageTypes.AgentAlive:
                    return Policy;
                case MessageTypes.GetLicenseServerInfo:
                    return "<ULM><MESSAGE type=\"LicensesData\"><PARAM type=\"licenses\"><Info vendor=\"ARCGIS\" name=\"ARC/INFO\" total=\"2\" used=\"1\" server_name=\"127.0.0.1\" /><Info vendor=\"ARCGIS\" name=\"Viewer\" total=\"5\" used=\"0\" server_name=\"127.0.0.1\" /></PARAM></MESSAGE></ULM>";
                case MessageTypes.GetActiveProducts:
                    return "<ULM><MESSAGE type=\"ActiveProductsInfo\"><PRODUCTS><PRODUCT username=\"alice\" vendor=\"ARCGIS\" product=\"ARC/INFO\" start_time=\"1796117400000\" workstation=\"ws1\" duration=\"291:26:5\" handle=\"101\" server_name=\"127.0.0.1\" /></PRODUCTS></MESSAGE></ULM>";
                case MessageTypes.CycleInfo:
                    return "<ULM><MESSAGE type=\"" + CycleReply + "\"><PARAM type=\"cycletime\">300000</PARAM><PARAM type=\"cpurate\">5</PARAM><PARAM type=\"iorate\">5</PARAM>" +
                           "<TARGET process_id=\"" + sender.GetAttribute("process_id") + "\" process_name=\"" + sender.GetAttribute("process_name") + "\" /></MESSAGE></ULM>";
                case MessageTypes.ShuttingDown:
                    return "<ULM><MESSAGE type=\"Success\" /></ULM>";
                default:
                    return "<ULM><MESSAGE type=\"ErrorMessage\">Server Error</MESSAGE></ULM>";
            }
        }

        public void Dispose()
        {
            Agent.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// All tests here share the one fixture, and therefore one running agent and one receiver whose
    /// request list keeps growing. For that reason, tests take counts or use Last() instead of
    /// assuming an empty history.
    /// </summary>
    public class BravaTiaAgentTests : IClassFixture<BravaTiaAgentFixture>
    {
        private readonly BravaTiaAgentFixture _f;

        public BravaTiaAgentTests(BravaTiaAgentFixture fixture)
        {
            _f = fixture;
        }

        private object Context
        {
            get { return _f.Agent.Context; }
        }

        /// <summary>
        /// Looks the menu item up by field name on the context and reads Available on the UI
        /// thread, because the value is owned by that thread's controls.
        /// </summary>
        private bool Available(string menuItem)
        {
            return _f.Agent.Invoke(() => Desktop.Field<ToolStripItem>(Context, menuItem).Available);
        }

        /// <summary>
        /// The SENDER carries the test process's own id. That lets a window titled BRAVATIA_EXT_
        /// plus that id, made by UiThread.ExtensionWindow, receive the agent's answers.
        /// </summary>
        private static string ExtensionMessage(string type, string parameters)
        {
            return "<ULM><SENDER process_id=\"" + Process.GetCurrentProcess().Id + "\" process_name=\"ArcMap\" /><MESSAGE type=\"" + type + "\">" + parameters + "</MESSAGE></ULM>";
        }

        /// <summary>
        /// Fills the first-run form's controls by reflection, clicks OK through its handler on the
        /// UI thread, and then checks what was written to disk instead of what is in memory.
        /// </summary>
        [Fact]
        public void FirstRunConfiguration_IsSavedForTheNextStart()
        {
            // Kept so the finally block can point the shared agent back at the fixture's receiver
            // after the OK handler has changed the settings.
            string server = Settings.Default.server_ip;
            int port = Settings.Default.server_port;
            try
            {
                _f.Agent.Invoke(delegate
                {
                    using (ConfigurationForm form = new ConfigurationForm())
                    {
                        // The surrounding spaces are deliberate: the saved value is expected
                        // without them.
                        Desktop.Field<TextBox>(form, "txtServer").Text = " bravatia-server.example ";
                        Desktop.Field<NumericUpDown>(form, "numPort").Value = 7115;
                        Desktop.Field<CheckBox>(form, "chkSecured").Checked = true;
                        Desktop.Call(form, "btnOK_Click", form, EventArgs.Empty);
                    }
                });

                // What the next start reads: the user's user.config.
                string userConfig = Directory.GetFiles(Path.Combine(Desktop.Folder, "data"), "user.config", SearchOption.AllDirectories).Single();
                // The user.config is found under Desktop.Folder/data because Desktop.Start set
                // XDG_DATA_HOME there; Single() fails if none or more than one exists.
                XmlDocument saved = new XmlDocument();
                saved.Load(userConfig);
                // Selects the value element of the named setting in the client's settings section.
                // A missing setting makes InnerText throw, so the test fails with an exception and
                // not with an assertion.
                Func<string, string> value = name => saved.SelectSingleNode("//QuadeVex.BravaTia.Client.Properties.Settings/setting[@name='" + name + "']/value").InnerText;
                Assert.Equal("bravatia-server.example", value("server_ip"));
                Assert.Equal("7115", value("server_port"));
                Assert.Equal("True", value("server_secured"));
                Assert.Equal("True", value("user_changed_settings"));
            }
            finally
            {
                Settings.Default.server_ip = server;
                Settings.Default.server_port = port;
            }
        }

        [Fact]
        public void AliveMessages_ReachTheServer_WithTheUsersIdleTime()
        {
            // Waits for the agent's first alive message, which it sends without being asked.
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.AgentAlive).Count > 0));
            XmlDocument first = _f.Server.Requests(MessageTypes.AgentAlive)[0];
            XmlElement sender = (XmlElement)first.SelectSingleNode("/ULM/SENDER");
            Assert.Equal(Dns.GetHostName(), sender.GetAttribute("hostname"));
            Assert.Equal(Environment.UserName, sender.GetAttribute("username"));
            Assert.Equal(Process.GetCurrentProcess().SessionId.ToString(), sender.GetAttribute("sessionid"));
            int firstIdle = int.Parse(first.SelectSingleNode("/ULM/MESSAGE/PARAM[@type='useridletime']").InnerText);

            // The next one, as the timer sends it on its interval (im_alive_message_interval).
            Assert.Equal(60000, Desktop.Field<System.Timers.Timer>(Context, "_imAliveTimer").Interval);
            // Snapshot of the count, so the request at index count is the first one sent after
            // this point.
            int count = _f.Server.Requests(MessageTypes.AgentAlive).Count;
            // Lets at least a second pass so the idle time reported next must be larger.
            System.Threading.Thread.Sleep(1100);
            // Calls the sender directly instead of waiting the 60000 ms timer interval asserted
            // above.
            Desktop.Call(Context, "SendImAliveMessage");
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.AgentAlive).Count > count));
            int nextIdle = int.Parse(_f.Server.Requests(MessageTypes.AgentAlive)[count].SelectSingleNode("/ULM/MESSAGE/PARAM[@type='useridletime']").InnerText);
            Assert.True(nextIdle > firstIdle, "nobody touches the test display, so its idle time grows: " + firstIdle + " then " + nextIdle);
        }

        [Fact]
        public void ServerOutage_ChangesTheTrayOnTheUiThread()
        {
            // The policy is read: the start's own message has had its reply, and no send that began before the outage
            // can end after it (its success would turn the tray back).
            Assert.True(Desktop.WaitUntil(() => Available("licenseStatusContextMenuItem")));
            // The current requestor is kept so the finally block can put the reachable one back.
            FieldInfo requestor = Context.GetType().GetField("_requestor", BindingFlags.Instance | BindingFlags.NonPublic);
            object reachable = requestor.GetValue(Context);
            NotifyIcon tray = Desktop.Field<NotifyIcon>(Context, "clientNotifyIcon");
            // The busy event tells the test that the UI thread is blocked; the release event lets
            // it go.
            ManualResetEvent busy = new ManualResetEvent(false), release = new ManualResetEvent(false);
            try
            {
                // The server goes away while the UI thread is busy: the sender thread leaves the tray to the UI thread.
                requestor.SetValue(Context, new HttpRequestor("127.0.0.1", TestPorts.FreePort(), false));
                // Queues a blocking action on the UI thread; waiting for busy makes sure the
                // thread is held before the send starts.
                _f.Agent.BeginInvoke(() => { busy.Set(); release.WaitOne(); });
                busy.WaitOne();
                Desktop.Call(Context, "SendImAliveMessage");
                // The connection flag changes on the sender's side while the tray text still shows
                // the ok status, because the UI thread is still held.
                Assert.True(Desktop.WaitUntil(() => !Desktop.Field<bool>(Context, "_connectedToserver")));
                Assert.Equal("BravaTia Agent - Status ok", tray.Text);
                release.Set();
                // Once the UI thread is released, the queued tray change runs and shows the error
                // text.
                Assert.True(Desktop.WaitUntil(() => tray.Text == "BravaTia Agent - Error. Agent can not connect to server"));
            }
            finally
            {
                // Set again in case an assertion failed before the release; otherwise the UI
                // thread would stay blocked and every later Invoke would hang.
                release.Set();
                requestor.SetValue(Context, reachable);
                Desktop.Call(Context, "SendImAliveMessage");
                // The result is not asserted, so the cleanup cannot hide the test's own failure.
                Desktop.WaitUntil(() => tray.Text == "BravaTia Agent - Status ok");
            }
        }

        [Fact]
        public void AgentPolicy_FromTheServer_DecidesTheMenuItems()
        {
            try
            {
                // The first wait ensures the full policy has been applied. After that, the exit
                // and config items must follow Tools.IsAdmin().
                Assert.True(Desktop.WaitUntil(() => Available("licenseStatusContextMenuItem")));
                Assert.True(Available("showContextMenuItem"));
                Assert.Equal(Tools.IsAdmin(), Available("exitContextMenuItem"));
                Assert.Equal(Tools.IsAdmin(), Available("configStripMenuItem"));

                // A policy hiding exit and the server query, without islightversion (which counts as a light version).
                _f.Policy = "<ULM><MESSAGE type=\"GETAGENTPOLICY\"><PARAM type=\"hideagentexitoption\">True</PARAM><PARAM type=\"hideagentconfigoption\">False</PARAM><PARAM type=\"hideagentserverqueryoption\">True</PARAM><PARAM type=\"unreportedsoftwarelist\">ArcMap.exe,ArcScene.exe</PARAM></MESSAGE></ULM>";
                // Sends an alive message at once so the receiver answers with the new Policy.
                Desktop.Call(Context, "SendImAliveMessage");
                Assert.True(Desktop.WaitUntil(() => !Available("licenseStatusContextMenuItem")));
                Assert.False(Available("showContextMenuItem"));
                Assert.False(Available("exitContextMenuItem"));
                // The separator is expected to be hidden together with the exit item.
                Assert.False(Available("ToolStripSeparator1"));
                // hideagentconfigoption is False, so the config item still depends only on admin
                // rights.
                Assert.Equal(Tools.IsAdmin(), Available("configStripMenuItem"));
                // The comma-separated policy value is expected as a list of two names.
                Assert.Equal(new[] { "ArcMap.exe", "ArcScene.exe" }, Main.UnreportedSoftwareList);
            }
            finally
            {
                _f.Policy = BravaTiaAgentFixture.FullPolicy;
                Desktop.Call(Context, "SendImAliveMessage");
                // The wait ends when the menu item is back and the list holds the single entry it
                // is expected to keep after FullPolicy's empty list; the result is not asserted.
                Desktop.WaitUntil(() => Available("licenseStatusContextMenuItem") && Main.UnreportedSoftwareList.Count == 1);
            }
        }

        [Fact]
        public void LicenseUsageInformation_ShowsWhatTheServerAnswers()
        {
            // The click handler runs on the UI thread and is expected to create the form held in
            // _licForm.
            _f.Agent.Invoke(() => Desktop.Call(Context, "licenseStatusContextMenuItem_Click", null, EventArgs.Empty));
            LicenseDataForm form = Desktop.Field<LicenseDataForm>(Context, "_licForm");
            // Copies each ListView row's subitem texts into a string array on the UI thread, so
            // the assertions run on plain data.
            Func<string, string[][]> rows = list => _f.Agent.Invoke(() => Desktop.Field<ListView>(form, list).Items.Cast<ListViewItem>()
                .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray()).ToArray());
            try
            {
                // Two licence rows and one user row match the two Info elements and the one
                // PRODUCT in the receiver's answers; the wait allows for the replies arriving
                // later.
                Assert.True(Desktop.WaitUntil(() => rows("listViewLicenses").Length == 2 && rows("listViewUsers").Length == 1));
                // Columns are expected as vendor, server, name, total and used, which is not the
                // attribute order in the reply.
                Assert.Equal(new[] { "ARCGIS", "127.0.0.1", "ARC/INFO", "2", "1" }, rows("listViewLicenses")[0]);
                Assert.Equal(new[] { "ARCGIS", "127.0.0.1", "Viewer", "5", "0" }, rows("listViewLicenses")[1]);
                // The selected licence's holders.
                Assert.Equal(new[] { "ws1", "alice" }, rows("listViewUsers")[0].Take(2));
                // The GetActiveProducts request must carry the current user's name in SENDER.
                Assert.Equal(Environment.UserName, ((XmlElement)_f.Server.Requests(MessageTypes.GetActiveProducts).Last().SelectSingleNode("/ULM/SENDER")).GetAttribute("username"));
            }
            finally
            {
                _f.Agent.Invoke(form.Close);
            }
            // Closing the form is expected to clear the _licForm field.
            Assert.Null(Desktop.Field<LicenseDataForm>(Context, "_licForm"));
        }

        [Fact]
        public void ExtensionMessage_IsForwardedWithTheSender_AndTheReplyReachesTheExtension()
        {
            int pid = Process.GetCurrentProcess().Id;
            // Created on the UI thread; the returned list is filled there as messages arrive.
            System.Collections.Generic.List<string> extension = _f.Agent.ExtensionWindow("BRAVATIA_EXT_" + pid);
            // Snapshot, so index before is the first CycleInfo request caused by this test.
            int before = _f.Server.Requests(MessageTypes.CycleInfo).Count;

            // As 050's XMLBuilder.BuildCycleInfoMessage writes it (its LICENSE member prints as CycleInfo).
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", ExtensionMessage("CycleInfo",
                "<PARAM type=\"product\">ARC/INFO</PARAM><PARAM type=\"idletime\">12</PARAM><PARAM type=\"cpucount\">0</PARAM><PARAM type=\"iocount\">0</PARAM>")));
            // The message goes through the agent to the receiver; the agent is expected to add
            // hostname, username, sessionid and hostip to the SENDER.
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.CycleInfo).Count > before));
            XmlElement sender = (XmlElement)_f.Server.Requests(MessageTypes.CycleInfo)[before].SelectSingleNode("/ULM/SENDER");
            Assert.Equal(pid.ToString(), sender.GetAttribute("process_id"));
            Assert.Equal(Dns.GetHostName(), sender.GetAttribute("hostname"));
            Assert.Equal(Environment.UserName, sender.GetAttribute("username"));
            Assert.Equal(Process.GetCurrentProcess().SessionId.ToString(), sender.GetAttribute("sessionid"));
            Assert.NotEqual("", sender.GetAttribute("hostip"));

            // CONFIRM reaches the extension's window without the TARGET.
            Assert.True(Desktop.WaitUntil(() => { lock (extension) { return extension.Count == 1; } }));
            XmlDocument confirm = new XmlDocument();
            confirm.LoadXml(extension[0]);
            // The receiver's reply type was MT_CHECKOUTRESPONSE, and the test expects TypeOf to
            // read CONFIRM from what the window received.
            Assert.Equal(MessageTypes.CONFIRM, HttpReceiver.TypeOf(confirm));
            Assert.Null(confirm.SelectSingleNode("//TARGET"));
            // The cycletime from the receiver's reply is passed on unchanged.
            Assert.Equal("300000", confirm.SelectSingleNode("/ULM/MESSAGE/PARAM[@type='cycletime']").InnerText);

            // REJECT (the server's order to close) too.
            _f.CycleReply = "REJECT";
            try
            {
                Assert.True(WinAPIs.SendMessageString("ULM_AGENT", ExtensionMessage("CycleInfo", "<PARAM type=\"product\">ARC/INFO</PARAM><PARAM type=\"idletime\">4000</PARAM>")));
                Assert.True(Desktop.WaitUntil(() => { lock (extension) { return extension.Count == 2; } }));
                XmlDocument reject = new XmlDocument();
                reject.LoadXml(extension[1]);
                Assert.Equal(MessageTypes.REJECT, HttpReceiver.TypeOf(reject));
            }
            finally
            {
                // Restored for the other tests that share the fixture.
                _f.CycleReply = "MT_CHECKOUTRESPONSE";
            }
        }

        [Fact]
        public void ClosedApplication_AppearsUnderRecentlyClosedDocuments()
        {
            // Builds a CLOSE_VIA_EXTENSION message for a document and reason; the closing time is
            // the ceiling of Tools.Date2Num for the current time.
            Func<string, string, string> close = (document, reason) => ExtensionMessage("CLOSE_VIA_EXTENSION",
                "<PARAM type=\"docpath\">" + document + "</PARAM><PARAM type=\"reason\">" + reason + "</PARAM>" +
                "<PARAM type=\"executablepath\">/opt/ArcGIS/Bin/ArcMap.exe</PARAM><PARAM type=\"closingtime\">" + Math.Ceiling(Tools.Date2Num(DateTime.Now)) + "</PARAM>");
            // Snapshot of forwarded closes, so the checks below count only this test's messages.
            int forwarded = _f.Server.Requests(MessageTypes.ShuttingDown).Count;

            // A Manual close is expected to be both listed locally and forwarded to the server as
            // ShuttingDown.
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", close("/home/alice/maps/parcels.mxd", "Manual")));
            Assert.True(Desktop.WaitUntil(() => Main.RecentlyClosedProjects.Values.Any(p => p.DocumentPath == "/home/alice/maps/parcels.mxd")));
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.ShuttingDown).Count == forwarded + 1));
            Assert.Equal(Environment.UserName, ((XmlElement)_f.Server.Requests(MessageTypes.ShuttingDown)[forwarded].SelectSingleNode("/ULM/SENDER")).GetAttribute("username"));

            // Closed by other means: reported to the server, not listed.
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", close("/home/alice/maps/roads.mxd", "Unknown")));
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.ShuttingDown).Count == forwarded + 2));
            Assert.DoesNotContain(Main.RecentlyClosedProjects.Values, p => p.DocumentPath == "/home/alice/maps/roads.mxd");

            // Opens the main form through its menu handler on the UI thread.
            _f.Agent.Invoke(() => Desktop.Call(Context, "showContextMenuItem_Click", null, EventArgs.Empty));
            Form main = Desktop.Field<Form>(Context, "mainForm");
            try
            {
                ListViewItem row = _f.Agent.Invoke(() => Desktop.Field<ListView>(main, "listViewEvents").Items[0]);
                // The first column shows the file name taken from the executable path, and the
                // second column shows the document path.
                Assert.Equal("ArcMap.exe", row.Text);
                Assert.Equal("/home/alice/maps/parcels.mxd", row.SubItems[1].Text);
            }
            finally
            {
                // Closed even when an assertion fails, so the form does not stay open on the
                // shared agent.
                _f.Agent.Invoke(main.Close);
            }
        }

        [Fact]
        public void MessagesWithoutOneSender_AreNotForwarded()
        {
            // AddClientDetailsToExtMessage is expected to return an empty string in three cases:
            // no SENDER, two SENDER elements, or text that is not XML.
            Assert.Equal("", XMLBuilder.AddClientDetailsToExtMessage("<ULM><MESSAGE type=\"CycleInfo\" /></ULM>", null));
            Assert.Equal("", XMLBuilder.AddClientDetailsToExtMessage("<ULM><SENDER /><SENDER /><MESSAGE type=\"CycleInfo\" /></ULM>", null));
            Assert.Equal("", XMLBuilder.AddClientDetailsToExtMessage("not xml", null));

            // The agent keeps taking messages after one it cannot read.
            int before = _f.Server.Requests(MessageTypes.CycleInfo).Count;
            // An unknown reason value; the message that follows checks that the agent carries on
            // afterwards.
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", "<ULM><SENDER process_id=\"1\" /><MESSAGE type=\"CLOSE_VIA_EXTENSION\"><PARAM type=\"reason\">NoSuchReason</PARAM></MESSAGE></ULM>"));
            Assert.True(WinAPIs.SendMessageString("ULM_AGENT", "<ULM><SENDER process_id=\"1\" /><MESSAGE type=\"CycleInfo\"><PARAM type=\"idletime\">1</PARAM></MESSAGE></ULM>"));
            // Exactly one new CycleInfo: the close message is of another type, so only the second
            // message may add one.
            Assert.True(Desktop.WaitUntil(() => _f.Server.Requests(MessageTypes.CycleInfo).Count == before + 1));
        }
    }
}
