/*
 * Drives an AgentsListener running on a background thread by posting agent XML messages over
 * loopback, and checks both the replies and the rows the server writes to its database. The
 * constructor runs for every test: it has RemoteFlexServer report usage, stores the arcmap.exe
 * profile through the UI request handlers once per test process, starts the listener and waits
 * until it answers. Dispose then stops that listener. Helpers build the SENDER, heartbeat and
 * process-cycle envelopes. Most tests send a heartbeat first so the agent user is known, and each
 * test uses its own process ids so its rows stay apart in the shared database.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.Listeners;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// The agents listener (AgentsListener), started as SeltaNo.StartAgentsListener does, answering on loopback. The
    /// licences in use it works on are the ones the broker of the remote licence server reported (RemoteFlexServer:
    /// bob holds an ArcInfo licence on ws-pc); the monitored process arcmap.exe (vendor ARCGIS, feature ArcInfo) is
    /// stored through the UI's requests.
    /// </summary>
    [Collection("server")]
    public class AgentsListenerTests : IDisposable
    {
        /// <summary>
        /// Database handle passed to the constructor; the tests use it to set up rows and
        /// configuration directly and to read back what the listener stored.
        /// </summary>
        private readonly ServerDb _db;
        private readonly AgentsListener _listener;
        /// <summary>
        /// Static so the profile is stored only once, although xUnit creates a new instance and
        /// runs the constructor for every test.
        /// </summary>
        static readonly object _setupLock = new object();
        static bool _arcmapStored;

        public AgentsListenerTests(ServerDb db)
        {
            _db = db;
            // Usage is reported before the profile is stored and the listener starts, so bob's
            // ArcInfo licence on ws-pc is present when the cycle tests bind processes to it.
            RemoteFlexServer.ReportUsage(db, startListener: true);
            StoreArcmapProfile();
            _listener = new AgentsListener();
            // Start runs on its own background thread so the constructor can continue; because the
            // thread is a background one, a listener left running cannot keep the test process
            // alive.
            new Thread(_listener.Start) { Name = "Agent Listener Thread", IsBackground = true }.Start();
            // Tests begin only after the listener answers on the agent port.
            WaitServing(_db, _db.AgentPort);
        }

        /// <summary>
        /// Sends a connection check up to 100 times, 100 ms apart, returning as soon as a reply
        /// contains Success. A post that throws, for example while the socket is not yet open,
        /// counts as a miss. When every try fails, it throws with the server log's path and tail so
        /// the cause of a failed start is visible.
        /// </summary>
        internal static void WaitServing(ServerDb db, int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { if (ServerDb.Post(port, "<ULM>Connection Check</ULM>").Contains("Success")) return; } catch { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("listener on port " + port + " does not answer (server log: " + db.LogFile + ")\n" + db.LogTail());
        }

        /// <summary>The UI's request XML, parsed by XmlAnalyzer as UIListener.AnalyzeMessage does (no ACL: no session).</summary>
        static XmlAnalyzer Ui(string type, string body) => new XmlAnalyzer($"<ULM><MESSAGE type=\"{type}\" timezone=\"UTC\"/>{body}</ULM>", "none", null);

        /// <summary>arcmap.exe monitored (ADD_MONITORED_PROCESS_REQUEST), with ArcInfo as its feature (ADD_FEATURE_TO_PROCESS_REQUEST).</summary>
        void StoreArcmapProfile()
        {
            // The lock stops two constructors from storing the profile at the same time, and the
            // flag is checked inside it.
            lock (_setupLock)
            {
                if (_arcmapStored) return;
                Assert.Contains("Success", RequestProcessor.ProcessAddMonitoredProcessesRequest(Ui("ADD_MONITORED_PROCESS_REQUEST",
                    "<PROCESS name=\"arcmap.exe\" description=\"ArcMap\" vendor=\"ARCGIS\" enabled=\"true\" enable_license_release=\"false\" release_method=\"None\" " +
                    "report_time=\"300\" minimum_idle_time=\"30\" release_threshold=\"80\" cpu=\"5\" io=\"5\" user=\"5\" consider_system_resources=\"false\" " +
                    "save_activity=\"false\" minimum_inactivity_time=\"5\" procedure_id=\"\" />"), null, false));
                // The feature request names the process by its row id, so the id assigned by the
                // first request is read back.
                int id = Convert.ToInt32(_db.Scalar("SELECT ID FROM jalderen_monitored_procs WHERE PROC_NAME='arcmap.exe'"));
                Assert.Contains("Success", RequestProcessor.ProcessAddFeatureToProcessRequest(Ui("ADD_FEATURE_TO_PROCESS_REQUEST",
                    $"<PROCESS id=\"{id}\" /><FEATURE>ArcInfo</FEATURE>"), null, false));
                // The flag is set only after both requests succeed, so a failed assertion leaves
                // it false and the next test's constructor tries again.
                _arcmapStored = true;
            }
        }

        /// <summary>
        /// extra is written inside the SENDER element, for example process_id and process_name for
        /// shutdown and release messages. agentutc is always the current time, because a message
        /// dated 20 minutes back or more is refused, as the last test shows.
        /// </summary>
        static string Sender(string host, string user, string extra = "") =>
            $"<SENDER hostname=\"{host}\" hostip=\"127.0.0.1\" username=\"{user}\" agentversion=\"9.1.0\" agentutc=\"{DateTime.UtcNow:o}\" {extra}/>";

        /// <summary>
        /// Invariant culture keeps the decimal separator a point whatever the machine's locale.
        /// </summary>
        static string Num(DateTime utc) => BravaTia.Shared.Tools.Date2Num(utc, true).ToString(CultureInfo.InvariantCulture);

        static string Heartbeat(string host, string user) => "<ULM>" + Sender(host, user) + "<MESSAGE type=\"HEARTBEAT\" /></ULM>";

        /// <summary>
        /// type chooses the synchronous or asynchronous cycle. The process is reported as started
        /// ten minutes ago and sampled now, with idleSeconds sent as its idle_time.
        /// </summary>
        static string Cycle(string type, string host, string user, string process, int pid, double idleSeconds = 0) =>
            "<ULM>" + Sender(host, user) + $"<MESSAGE type=\"{type}\" />" +
            $"<MESSAGE type=\"APPLICATION_CYCLE\"><PROCESS id=\"{pid}\" name=\"{process}\" release_method=\"None\" idle_time=\"{idleSeconds}\" " +
            $"process_start_time_utc=\"{Num(DateTime.UtcNow.AddMinutes(-10))}\" process_sample_time_utc=\"{Num(DateTime.UtcNow)}\" /></MESSAGE></ULM>";

        static XmlDocument Xml(string reply)
        {
            var doc = new XmlDocument();
            doc.LoadXml(reply);
            return doc;
        }

        /// <summary>
        /// Returns the XML of the error MESSAGE element, or null when there is none or the reply is
        /// not XML. An empty reply therefore also passes Assert.Null.
        /// </summary>
        static string Error(string reply) => reply.StartsWith("<") ? Xml(reply).SelectSingleNode("/ULM/MESSAGE[@type='ErrorMessage' or @type='Error']")?.OuterXml : null;

        // --- jobs ---

        [Fact]
        public void Heartbeat_IsAnsweredWithTheAgentPolicy_AndTheAgentUserIsKnown()
        {
            // A message without a SENDER element gets an empty reply.
            Assert.Equal("", ServerDb.Post(_db.AgentPort, "<ULM><MESSAGE type=\"ClientAlive\" /></ULM>"));

            string reply = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-hb", "alice") +
                "<MESSAGE type=\"HEARTBEAT\"><PARAM type=\"useridletime\">12</PARAM></MESSAGE></ULM>");
            var doc = Xml(reply);
            Assert.True(doc.SelectSingleNode("/ULM/MESSAGE[@type='ErrorMessage']") == null, reply);
            Assert.NotNull(doc.SelectSingleNode("/ULM/MESSAGE"));
            // The policy's intervals come from the configuration rows (seconds; the keep-alive sent in ms).
            Assert.Equal("60000 60 5 240", string.Join(" ", new[] { "defaultkeepalivainterval", "shutdown_duration", "tokeninquiryintervalsec", "tokenagesec" }
                .Select(p => doc.SelectSingleNode($"/ULM/MESSAGE/PARAM[@type='{p}']")?.InnerText)));
            // The useridletime PARAM of 12 is stored on the active agent user row that links alice
            // to the computer ws-hb.
            Assert.Equal("12", Convert.ToString(_db.Scalar("SELECT a.USER_IDLE_TIME FROM jalderen_active_agent_users a JOIN jalderen_users u ON u.ID=a.USER_ID " +
                "JOIN jalderen_computers c ON c.ID=a.COMPUTER_ID WHERE u.USER_NAME='alice' AND c.HOSTNAME='ws-hb'"), CultureInfo.InvariantCulture));
        }

        [Fact]
        public void ProcessCycle_OfAMonitoredProcess_StoresItOnTheUsersSession_ThenItsIdleTime()
        {
            // The heartbeat makes bob on ws-pc a known agent user; a cycle from an unknown user is
            // dropped, as the rules test shows.
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-pc", "bob"));

            string first = ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-pc", "bob", "arcmap.exe", 4101));

            Assert.Null(Error(first));
            // The agent process of bob on ws-pc, its product bound to the ArcInfo licence bob's session uses.
            Assert.Equal("ArcInfo", _db.Scalar("SELECT l.NAME FROM jalderen_agent_processes p JOIN jalderen_users u ON u.ID=p.USER_ID " +
                "JOIN jalderen_process_products pp ON pp.PROCESS_ID=p.ID JOIN jalderen_license_inventory l ON l.ID=pp.LICENSE_ID " +
                "WHERE p.PROCESS_ID=4101 AND p.PROCESS_NAME='arcmap.exe' AND p.COMPUTER_HOSTNAME='ws-pc' AND u.USER_NAME='bob'"));

            // The next cycle of the same process updates its idle time.
            ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-pc", "bob", "arcmap.exe", 4101, idleSeconds: 240));
            // The second cycle for the same PROCESS_ID 4101 updates the existing row's idle time
            // to 240 instead of adding a second row.
            Assert.Equal("240", Convert.ToString(_db.Scalar("SELECT IDLE_TIME FROM jalderen_agent_processes WHERE PROCESS_ID=4101"), CultureInfo.InvariantCulture));
            Assert.Equal("1", Convert.ToString(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4101")));
        }

        [Fact]
        public void AsyncProcessCycle_AnswersAToken_AndItsResultOnceByThatToken()
        {
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-pc", "bob"));

            // The asynchronous cycle answers at once with a token as the MESSAGE text instead of
            // the result.
            string ack = ServerDb.Post(_db.AgentPort, Cycle("AsyncProcessCycleInfo", "ws-pc", "bob", "arcmap.exe", 4102));
            string token = Xml(ack).SelectSingleNode("/ULM/MESSAGE")?.InnerText;
            Assert.False(string.IsNullOrEmpty(token), ack);

            // A poll sends AsyncGetResult with the token inside an SRV_UDM_GET_PROCESS_ACK
            // message.
            string Poll() => ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") +
                $"<MESSAGE type=\"AsyncGetResult\" /><MESSAGE type=\"SRV_UDM_GET_PROCESS_ACK\">{token}</MESSAGE></ULM>");
            string result = Poll();
            // Polls every 200 ms while the reply says InProgress, for at most 30 seconds; if work
            // is still pending after that, the next assertion fails.
            for (var end = DateTime.UtcNow.AddSeconds(30); result.Contains("InProgress") && DateTime.UtcNow < end; Thread.Sleep(200))
                result = Poll();

            Assert.DoesNotContain("InProgress", result);
            Assert.Null(Error(result));
            // The cycle handled in the background stored exactly one row for process 4102.
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4102")));
            // The result is handed over once: the token is then unknown.
            Assert.Contains("NotFound", Poll());
        }

        [Fact]
        public void Shutdown_OfAStoredProcess_MovesItToTheClosings()
        {
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-pc", "bob"));
            // The process is first stored through a synchronous cycle so there is a row for the
            // shutdown to move.
            ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-pc", "bob", "arcmap.exe", 4103));
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4103")));

            // The process to close is named by process_id and process_name on the SENDER element,
            // not in the message.
            string reply = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob", "process_id=\"4103\" process_name=\"arcmap.exe\"") +
                "<MESSAGE type=\"AgentShuttingDown\" /></ULM>");

            Assert.Null(Error(reply));
            // The row is gone from the agent processes, and a closing for arcmap.exe on ws-pc
            // replaces it.
            Assert.Equal(0, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4103")));
            Assert.Equal("arcmap.exe@ws-pc", _db.Scalar("SELECT CONCAT(PROCESS_NAME,'@',WORKSTATION) FROM jalderen_statistics_closings WHERE PROCESS_ID=4103"));
        }

        [Fact]
        public void LicenseReleased_IsStoredAsAClosingOfTheUser_AnUnknownUserIsAdded()
        {
            // erin has had no heartbeat, so the closing also adds her as a user. releasedproducts
            // carries the feature names stored as the closing's product list.
            string reply = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-lr", "erin", "process_id=\"4104\" process_name=\"arcmap.exe\"") +
                "<MESSAGE type=\"AgentLicenseReleased\"><PARAM type=\"vendor\">ARCGIS</PARAM><PARAM type=\"reason\">Normal</PARAM>" +
                $"<PARAM type=\"closingtime\">{Num(DateTime.UtcNow)}</PARAM><PARAM type=\"releasedproducts\">ArcInfo</PARAM></MESSAGE></ULM>");

            Assert.Null(Error(reply));
            Assert.Equal("erin|arcmap.exe|ArcInfo", _db.Scalar("SELECT CONCAT(u.USER_NAME,'|',c.PROCESS_NAME,'|',c.PRODUCTS_LIST) FROM jalderen_statistics_closings c " +
                "JOIN jalderen_users u ON u.ID=c.USER_ID WHERE c.PROCESS_ID=4104 AND c.WORKSTATION='ws-lr'"));
        }

        [Fact]
        public void AgentManifest_AnswersTheManifestVersionOfTheAgentPackage()
        {
            // The manifest is written to the temp folder under a name taken from the database and
            // lists two agent packages with their versions.
            string manifest = Path.Combine(Path.GetTempPath(), _db.Name + "_manifest.xml");
            File.WriteAllText(manifest, "<ulm><agent msi=\"BravaTiaAgent.msi\" version=\"3.2.0\" /><agent msi=\"Future.msi\" version=\"9.9.9\" /></ulm>");
            // Automatic updates must be on for AgentManifest to get an answer, as the final
            // assertion shows.
            _db.SetConfig("agent_use_automatic_updates", "System.Boolean", "True");
            // The manifest location is given as a file URI.
            _db.SetConfig("agent_manifest_path", "System.String", new Uri(manifest).AbsoluteUri);
            _db.SetConfig("agent_msi_location", "System.String", "http://updates.example.test/BravaTiaAgent.msi");
            // Reloads the configuration of customer none so the rows just written take effect.
            BravaTia.Server.Logic.CustomerMapper.Map["none"].Config.LoadList();
            string Ask(string msi) => ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") +
                $"<MESSAGE type=\"AgentManifest\"><PARAM type=\"agent_msi\">{msi}</PARAM></MESSAGE></ULM>");
            // The finally block turns automatic updates back off and reloads even when an
            // assertion fails, so later tests on the shared database don't run with them on.
            try
            {
                string reply = Ask("BravaTiaAgent.msi");
                Assert.Contains("3.2.0", reply);
                Assert.Contains("http://updates.example.test/BravaTiaAgent.msi", reply);
                // An agent newer than the server (3.4.1) is not offered.
                Assert.Contains("is bigger than server version", Ask("Future.msi"));
            }
            finally
            {
                _db.SetConfig("agent_use_automatic_updates", "System.Boolean", "False");
                BravaTia.Server.Logic.CustomerMapper.Map["none"].Config.LoadList();
            }
            // Without automatic updates the agent is answered nothing.
            Assert.Equal("", Ask("BravaTiaAgent.msi"));
        }

        [Fact]
        public void ProjectListPerUser_ListsTheUsersProjects_OrSaysThereAreNone()
        {
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-pc", "bob"));
            // bob's user row exists only after the heartbeat; its id links the new project to him
            // in the USERS list.
            int bob = Convert.ToInt32(_db.Scalar("SELECT ID FROM jalderen_users WHERE USER_NAME='bob'"));
            Assert.Contains("ProjectAddedMessage", RequestProcessor.ProcessAddProjectRequest(Ui("ADD_PROJECT_REQUEST",
                "<PARAMETERS><PARAM name=\"project_name\">Bridge-42</PARAM><PARAM name=\"enabled\">true</PARAM><PARAM name=\"priority\">Normal</PARAM>" +
                "<PARAM name=\"allocated_time\">10</PARAM><PARAM name=\"percent_done\">0</PARAM><PARAM name=\"created_in\">BravaTia</PARAM></PARAMETERS>" +
                $"<USERS><USER id=\"{bob}\" /></USERS>"), null, false));

            string List(string user) => ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", user) + "<MESSAGE type=\"GetProjectsListPerUser\" /></ULM>");
            string reply = List("bob");
            Assert.Null(Error(reply));
            Assert.Contains("Bridge-42", reply);

            // nina is made known through a heartbeat but has no project, which produces the
            // empty-list answer.
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-np", "nina"));
            Assert.Contains("There are no projects to show", List("nina"));
        }

        [Fact]
        public void ArcGisQueries_MatchTheLicenceServer_AndReportItsUsage()
        {
            // server_info names the licence server as port@host, and the reply must carry the
            // matching server's description.
            string matched = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") +
                $"<MESSAGE type=\"ReqMatchedArcGisLicenseManagers\"><LICENSE_MANAGER_INFO server_info=\"{RemoteFlexServer.Port}@{RemoteFlexServer.Host}\" /></MESSAGE></ULM>");
            Assert.Null(Error(matched));
            Assert.Contains(RemoteFlexServer.Description, matched);

            // The feature being asked about is a FEATURE element placed beside the MESSAGE, naming
            // ArcInfo of vendor ARCGIS.
            string usage = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") +
                "<MESSAGE type=\"ReqArcGisLevelUsage\" /><FEATURE name=\"ArcInfo\" vendor=\"ARCGIS\" /></ULM>");
            Assert.Null(Error(usage));
            // The usage answer comes back as a message of its own type, not as an error.
            Assert.Equal("ArcGisProductUsage", Xml(usage).SelectSingleNode("/ULM/MESSAGE/@type")?.Value);
            Assert.Contains("ArcInfo", usage);
        }

        // --- rules and error paths the jobs rest on ---

        [Fact]
        public void ProcessCycle_Rules_MonitoredProcessesOfKnownAgentUsersOnly_LegacyProfilesWithoutNumbersServed()
        {
            // bob is made known first, so the refusal below is caused by the process name alone.
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-pc", "bob"));
            // A process the server is not configured to monitor is refused by name.
            Assert.Contains("not configured to monitor notepad.exe", ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-pc", "bob", "notepad.exe", 4201)));

            // A cycle of an agent user the server has not met (no heartbeat) is dropped: empty reply, nothing stored.
            Assert.Equal("<ULM />", ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-new", "frank", "arcmap.exe", 4202)).Replace(" ", "").Replace("<ULM/>", "<ULM />"));
            // No row for 4202 confirms the cycle was dropped and not only left unanswered.
            Assert.Equal(0, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4202")));

            // A profile row of an older schema, its number columns NULL (they load as 0), is read into the monitored
            // processes' cache and serves carol's Viewer.
            _db.Exec("INSERT INTO jalderen_monitored_procs (PROC_NAME, PROC_DESC, VENDOR, ENABLED, IS_DELETED, RELEASE_METHOD) VALUES ('viewer.exe', 'Viewer', 'ARCGIS', '1', '0', 'None')");
            // Viewer becomes the profile's feature, looked up by the row id the insert assigned.
            _db.Exec("INSERT INTO jalderen_proc_features (FEATURE_NAME, PROC_ID) SELECT 'Viewer', ID FROM jalderen_monitored_procs WHERE PROC_NAME='viewer.exe'");
            // The rows bypass the request handlers, so the monitored processes' cache is told of
            // the change before carol's cycle reads it.
            BravaTia.Server.DAL.Cache.MonitoredProcessService.CachedEntityChanged(null);
            ServerDb.Post(_db.AgentPort, Heartbeat("ws-c", "carol"));
            string reply = ServerDb.Post(_db.AgentPort, Cycle("ProcessCycleInfo", "ws-c", "carol", "viewer.exe", 4203));
            Assert.Null(Error(reply));
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_agent_processes WHERE PROCESS_ID=4203 AND PROCESS_NAME='viewer.exe'")));
            // The read leaves the row as it was (no write-back of the zeros).
            Assert.Equal(DBNull.Value, _db.Scalar("SELECT CPU_RATE FROM jalderen_monitored_procs WHERE PROC_NAME='viewer.exe'"));

            // Idle-time tracking of a profile needs the ACTUAL_USAGE licence feature: unlicensed, the UI's request is refused.
            Assert.Contains("not licensed to use 'Track process idle/active periods'", RequestProcessor.ProcessAddMonitoredProcessesRequest(Ui("ADD_MONITORED_PROCESS_REQUEST",
                "<PROCESS name=\"idle.exe\" description=\"Idle\" vendor=\"ARCGIS\" enabled=\"true\" enable_license_release=\"false\" release_method=\"None\" " +
                "report_time=\"300\" minimum_idle_time=\"30\" release_threshold=\"80\" cpu=\"5\" io=\"5\" user=\"5\" consider_system_resources=\"false\" " +
                "save_activity=\"true\" minimum_inactivity_time=\"5\" procedure_id=\"\" />"), null, false));
        }

        /// <summary>
        /// Each case posts a single message and checks only the text of the reply.
        /// </summary>
        [Fact]
        public void AgentRequests_ErrorPaths_NoToken_UnknownUser_DelayedMessage()
        {
            // An async poll without its token.
            Assert.Contains("Token is not defined", ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") +
                "<MESSAGE type=\"AsyncGetResult\" /><MESSAGE type=\"SRV_UDM_GET_PROCESS_ACK\" /></ULM>"));

            // The shutdown of a process of a user the server does not know.
            Assert.Contains("Unknown user: zed", ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-z", "zed", "process_id=\"4301\" process_name=\"arcmap.exe\"") +
                "<MESSAGE type=\"AgentShuttingDown\" /></ULM>"));

            // A message sent 20 minutes ago or more is answered with an error and not handled.
            string old = $"<SENDER hostname=\"ws-pc\" username=\"bob\" agentutc=\"{DateTime.UtcNow.AddMinutes(-25):o}\" />";
            // The SENDER is dated 25 minutes back, so even a plain heartbeat is refused.
            Assert.Contains("Delayed Message", ServerDb.Post(_db.AgentPort, "<ULM>" + old + "<MESSAGE type=\"HEARTBEAT\" /></ULM>"));
        }

        /// <summary>
        /// Stops the listener this instance started; every test constructs its own listener.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
