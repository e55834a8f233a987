/*
 * Drives the brokers listener end to end: broker messages go as XML (plain, gzip or multipart) to
 * the logging port, and their effects are read back from the database. RemoteFlexServer is
 * process-wide setup guarded by one lock, two flags and a database check. Because of that guard,
 * the broker-sampled server, the licence-file server and the stored usage are each set up once per
 * run, whatever order the tests run in. Start comes first: it writes the licence manager's state
 * file, starts licensing and the LM supervisors, then configures the server and waits for its
 * handler. StartLicenseFileServer and ReportUsage call Start themselves. Each BrokersListenerTests
 * instance starts a listener in its constructor and stops it in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Listeners;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// A FLEXlm licence server sampled by its broker (server_side_sampling 0) on the remote host "lmremote", taken on
    /// as the server takes one on: its SERVERCONFIG parsed by XmlAnalyzer (UPDATE_BRAVATIA_CONFIG), then
    /// LMsSupervisor.StartMonitorServers (what ProcessServerConfigurationChanges hands on after its licensed-ports check).
    /// Before it, what BravaTia_Services.StartBravaTia and SeltaNo.Start run unlicensed: the product licence check (finds
    /// none) and the LM supervisors. Its lmstat text comes from stubs/lmtools' lmutil on a state file of this run: the
    /// broker would run the same command on the licence server's machine.
    /// </summary>
    internal static class RemoteFlexServer
    {
        /// <summary>
        /// Must match the host in the state file's server entry, because lmutil's -c argument is
        /// built from Host and Port.
        /// </summary>
        public const string Host = "lmremote";
        public const int Port = 27001;
        /// <summary>
        /// Identifies the server in jalderen_license_servers, in the handler lookup in Configure
        /// and in the removal requests' server parameter.
        /// </summary>
        public const string Description = "flexbroker";
        /// <summary>
        /// A GUID makes the file unique to this process, so separate test runs never read each
        /// other's licence manager state.
        /// </summary>
        public static readonly string StateFile = Path.Combine(Path.GetTempPath(), "listeners_lmtools_" + Guid.NewGuid().ToString("N") + ".json");
        /// <summary>
        /// Serialises Start, StartLicenseFileServer and ReportUsage across tests; C# locks are
        /// reentrant, so those methods can call Start while holding the lock.
        /// </summary>
        static readonly object _lock = new object();
        /// <summary>
        /// Static, so the setup in Start happens once per process, not once per test class
        /// instance.
        /// </summary>
        static bool _started;

        // lmutil prints the checkout start in local time.
        static string Ago(int minutes) => DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-ddTHH:mm");

        // bob on ws-pc holds an ArcInfo licence (the agents' process-cycle tests run arcmap.exe there), carol (later dave too) a Viewer.
        static string State(bool withDave) => ("{'servers': [{'port': " + Port + ", 'hosts': ['" + Host + "'], 'version': '11.16.2', 'vendors': [{'name': 'ARCGIS', 'features': [" +
            "{'name': 'ArcInfo', 'version': '10.1', 'total': 5, 'expiry': '1-jan-2030', 'checkouts': [" +
            "{'user': 'bob', 'host': 'ws-pc', 'display': 'ws-pc', 'version': '10.1', 'handle': 301, 'start': '" + Ago(30) + "'}]}," +
            "{'name': 'Viewer', 'version': '10.1', 'total': 5, 'expiry': '1-jan-2030', 'checkouts': [" +
            "{'user': 'carol', 'host': 'ws-c', 'display': 'ws-c', 'version': '10.1', 'handle': 302, 'start': '" + Ago(20) + "'}" +
            (withDave ? ",{'user': 'dave', 'host': 'ws-d', 'display': 'ws-d', 'version': '10.1', 'handle': 303, 'start': '" + Ago(1) + "'}" : "") + "]}]}]}]}").Replace('\'', '"');

        /// <summary>
        /// The default "-a " keeps its trailing space, giving "lmstat -a -c 27001@lmremote";
        /// passing "" gives "lmstat -c 27001@lmremote", which Report sends as the port status
        /// output.
        /// </summary>
        public static string Lmstat(string options = "-a ") => Lmutil($"lmstat {options}-c {Port}@{Host}");

        /// <summary>lmutil as the broker runs it on the licence server's machine (this run's state file).</summary>
        public static string Lmutil(string args)
        {
            // Starts the program directly rather than through a shell, so both output streams can
            // be redirected.
            var psi = new System.Diagnostics.ProcessStartInfo(Path.Combine(ServerDb.Root, "stubs", "lmtools", "lmutil"), args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // Set only in this child's environment, so the process-wide LMTOOLS_STATE the sampling
            // tests change is neither read nor altered here.
            psi.EnvironmentVariables["LMTOOLS_STATE"] = StateFile;
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                // Both streams are joined, so lmutil's error text reaches the exception message
                // below.
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A non-zero exit, for example from an lmremove that fails, surfaces as an
                // exception and fails the calling test.
                if (p.ExitCode != 0) throw new InvalidOperationException($"lmutil {args}: {output}");
                return output;
            }
        }

        /// <summary>
        /// The underscore between date and time is the form the server_local_time attribute is sent
        /// in; Message_WithoutServerLocalTime shows the listener refuses messages without that
        /// attribute.
        /// </summary>
        public static string LocalTime(DateTime t) => t.ToString("yyyy-MM-dd_HH:mm:ss");

        /// <summary>The broker's composite report: lmstat output, (empty) debug logs and the port status command's output.</summary>
        public static string Composite(long msgId, string lmstat, string portStatus) =>
            $"<ULM><MESSAGE type=\"CompositeLogLicenseDataReaderMessage\" msg_id=\"{msgId}\" server_local_time=\"{LocalTime(DateTime.UtcNow)}\" offline=\"false\">" +
            $"<server_info server=\"{Host}\" port=\"{Port}\" lm=\"FLEXlm\" timezone=\"UTC\" java_language=\"en\" java_country=\"US\" />" +
            $"<license_output><header output_format=\"Text\" command_line=\"lmutil lmstat -a -c {Port}@{Host}\" read_interval=\"60\" execution_local_date=\"{LocalTime(DateTime.UtcNow)}\" />" +
            $"<data>{SecurityElement.Escape(lmstat)}</data></license_output><logs /><port_status><data>{SecurityElement.Escape(portStatus)}</data></port_status></MESSAGE></ULM>";

        /// <summary>
        /// After one successful run, later calls return at once; with the lock, concurrent callers
        /// wait for the first setup to finish.
        /// </summary>
        public static void Start(ServerDb db)
        {
            lock (_lock)
            {
                if (_started) return;
                // The plug-ins file names plugins/ relative to the program's folder.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // The first state holds two checkouts (handles 301 and 302); Report later rewrites
                // the file with a third one.
                File.WriteAllText(StateFile, State(false));

                // Customer "none" is the one key every CustomerMapper lookup in these tests uses.
                BravaTiaLicensingManager.Instance("none").Start();
                // The supervisors may already be up, because the sampling tests start them in the
                // same process, so they are only started when down.
                if (!CustomerMapper.Map["none"].LmsSupervisor.SupervisorUP)
                    CustomerMapper.StartLMsSupervisors(false);

                LMHandler.InitLoggerDefaultParams();
                // Sampled by its broker and without licence files, so the server's usage only
                // arrives through the composite reports below.
                Configure(Description, Host, Port, readsLicenseFile: false);
                // Set only after Configure returns, so a timeout leaves the flag false and the
                // next test's call tries the whole setup again.
                _started = true;
            }
        }

        /// <summary>A licence server sampled by its broker, configured as the UI's UPDATE_BRAVATIA_CONFIG hands it on.</summary>
        internal static void Configure(string description, string host, int port, bool readsLicenseFile)
        {
            // id -1 marks a new server, and server_side_sampling 0 leaves sampling to the broker;
            // AnalyzeLicenseServerRequest turns the SERVERCONFIG into the list of servers passed
            // on.
            var servers = new XmlAnalyzer("<ULM><MESSAGE type=\"UPDATE_BRAVATIA_CONFIG_REQUEST\" timezone=\"UTC\"/>" +
                $"<SERVERCONFIG id=\"-1\" description=\"{description}\" timezone=\"UTC\" enabled=\"1\" sampleRate=\"60\" is_triad=\"0\" " +
                $"licensemanager=\"FLEXlm\" has_license_file=\"{(readsLicenseFile ? 1 : 0)}\" server_side_sampling=\"0\"><HOST id=\"\" hostname=\"{host}\" port=\"{port}\"/></SERVERCONFIG></ULM>",
                "none", null).AnalyzeLicenseServerRequest();
            // An empty list goes as the first argument, and each parsed server becomes one
            // configuration request stamped with the current UTC time.
            CustomerMapper.Map["none"].LmsSupervisor.StartMonitorServers(new List<LicenseServer>(),
                servers.Select(s => new LicenseServerConfigurationRequest(s, DateTime.UtcNow)).ToList());
            // The loop has no condition: it ends only by the break below or the timeout, checking
            // every 200 ms for up to 60 s.
            for (var end = DateTime.UtcNow.AddSeconds(60); ; Thread.Sleep(200))
            {
                // The handler is matched by description, which keeps the two configured servers
                // apart; it is null until the supervisor creates it, and a null handler never
                // counts as Ready.
                var handler = CustomerMapper.Map["none"].LmsSupervisor.LMHandlers.FirstOrDefault(h => h.ConfigServer.Description == description);
                if (handler?.State == LMHandlerState.Ready) break;
                if (DateTime.UtcNow > end) throw new TimeoutException("the licence server's handler is not ready");
            }
        }

        /// <summary>
        /// A separate flag, so the second server is configured once even though Start has already
        /// set its own flag.
        /// </summary>
        static bool _licenseFileServer;

        /// <summary>A second server whose licences the server reads from the licence files its broker sends.</summary>
        public static void StartLicenseFileServer(ServerDb db)
        {
            // Called before taking the lock so the supervisors and the first server exist before
            // the second one is configured.
            Start(db);
            lock (_lock)
            {
                if (_licenseFileServer) return;
                // The host lmfiles and port 27002 must match the SERVER line and the details
                // element in the licence-files test.
                Configure("flexfiles", "lmfiles", 27002, readsLicenseFile: true);
                _licenseFileServer = true;
            }
        }

        /// <summary>
        /// The licence server's sessions as its broker reports them, stored once per run (through a brokers listener of
        /// its own when the caller runs none).
        /// </summary>
        public static void ReportUsage(ServerDb db, bool startListener = false)
        {
            Start(db);
            lock (_lock)
            {
                // Any open session on the port means the usage is already stored. After the
                // removal test ends the session with handle 303, two remain open, so the reports
                // are not sent again.
                if (Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM jalderen_used_licenses_hs WHERE END_TIME_UTC IS NULL AND SERVER_PORT=@p", ("@p", Port))) > 0) return;
                // Tests in BrokersListenerTests already run a listener, so only callers without
                // one ask for a listener of their own.
                var listener = startListener ? BrokersListenerTests.StartListener(db) : null;
                // The finally stops a listener started here even when Report throws a timeout.
                try { Report(db); } finally { listener?.Stop(); }
            }
        }

        static void Report(ServerDb db)
        {
            // A new server's first report only registers its features: its sessions would start before the
            // licences were known, so validation sets them aside. The next report (dave has checked out a Viewer
            // since; an unchanged output is skipped by its usage hash) stores the sessions from the first one on.
            // Both reports within one minute of lmstat's clock (its "status on" time has minute resolution; when the
            // minute changed between the two, the second report's sessions were set aside too).
            while (DateTime.Now.Second > 40) Thread.Sleep(500);
            // Report 1: "lmstat -a" output as the licence output and plain lmstat output as the
            // port status.
            ServerDb.Post(db.LoggingPort, Composite(1, Lmstat(), Lmstat("")));
            // The server's two features appear in the inventory once the first report has been
            // processed; the second report must not be sent before that.
            db.WaitFor("SELECT COUNT(*) FROM jalderen_license_inventory l JOIN jalderen_license_servers s ON s.ID=l.LICENSE_SERVER_ID WHERE s.DESCRIPTION='" + Description + "'", "2");
            Thread.Sleep(1000);
            // The added checkout (handle 303) changes the output, so its usage hash differs and
            // the second report is not skipped.
            File.WriteAllText(StateFile, State(true));
            ServerDb.Post(db.LoggingPort, Composite(2, Lmstat(), Lmstat("")));
            // Three open sessions means the two from the first output plus the new one, all from
            // the second report.
            db.WaitFor("SELECT COUNT(*) FROM jalderen_used_licenses_hs WHERE END_TIME_UTC IS NULL AND SERVER_PORT=" + Port, "3");
        }
    }

    /// <summary>The brokers ("logging") listener, started as SeltaNo.StartBrokerListener does (HttpServerAsync + Persistence).</summary>
    [Collection("server")]
    public class BrokersListenerTests : IDisposable
    {
        private readonly ServerDb _db;
        private readonly BrokersListener _listener;

        /// <summary>
        /// The "server" collection fixture supplies the database; xunit creates a new instance per
        /// test, so every test gets its own listener.
        /// </summary>
        public BrokersListenerTests(ServerDb db)
        {
            _db = db;
            _listener = StartListener(db);
        }

        /// <summary>
        /// Starts the brokers manager, then runs the listener on a background thread so that the
        /// thread cannot keep the test process alive.
        /// </summary>
        internal static BrokersListener StartListener(ServerDb db)
        {
            CustomerMapper.Map["none"].BrokersMgr.Start();
            var listener = new BrokersListener();
            new Thread(listener.Start) { Name = "Broker Listener Thread", IsBackground = true }.Start();
            // Up to 100 connection checks, 100 ms apart, so the listener has about 10 s to answer
            // "Success".
            for (int i = 0; i < 100; i++)
            {
                // Exceptions are swallowed because the port refuses connections until the listener
                // is bound.
                try { if (ServerDb.Post(db.LoggingPort, "<ULM>BravaTia Connection Check</ULM>").Contains("Success")) return listener; } catch { }
                Thread.Sleep(100);
            }
            // The log tail is attached because the cause of a listener that never answers is only
            // in the server log.
            throw new TimeoutException("brokers listener does not answer (server log: " + db.LogFile + ")\n" + db.LogTail());
        }

        [Fact]
        public void CompositeReport_WithLmstatOfARemoteServer_StoresTheLicencesInUse()
        {
            // ReportUsage is called without its own listener because the constructor already
            // started one.
            RemoteFlexServer.ReportUsage(_db);

            // Ordering GROUP_CONCAT by user name makes the expected string independent of the
            // insertion order.
            Assert.Equal("bob@ws-pc:ArcInfo,carol@ws-c:Viewer,dave@ws-d:Viewer", _db.Scalar(
                "SELECT GROUP_CONCAT(CONCAT(u.USER_NAME,'@',s.HOSTNAME,':',l.NAME) ORDER BY u.USER_NAME) FROM jalderen_used_licenses_hs s " +
                "JOIN jalderen_users u ON u.ID=s.USER_ID JOIN jalderen_license_inventory l ON l.ID=s.LICENSE_ID WHERE s.END_TIME_UTC IS NULL AND s.SERVER_PORT=@p",
                ("@p", RemoteFlexServer.Port)));
        }

        /// <summary>
        /// A broker configuration lists two servers on the same port: each stored host gets the files of its own server
        /// only.
        /// </summary>
        [Fact]
        public void Configuration_OfTwoServersOnOnePort_GivesEachServerItsOwnFiles()
        {
            // Builds one server element with port 27000 and a single enabled log file whose path
            // is named after the host.
            string Server(string host) => $"<server><host>{host}</host><ports><port><portNumber>27000</portNumber>" +
                $"<logFiles><log><enabled>true</enabled><filePath>/var/log/{host}.log</filePath><description>{host} log</description></log></logFiles>" +
                "<isLicensePathManuallyConfigured>false</isLicensePathManuallyConfigured><licenseFilePath></licenseFilePath></port></ports></server>";
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml("<broker><servers>" + Server("lma") + Server("lmb") + "</servers></broker>");
            // Both hosts use port 27000, so each file can only be told apart by its host.
            var hosts = new List<LMHost> { new LMHost { Hostname = "lma", Port = 27000 }, new LMHost { Hostname = "lmb", Port = 27000 } };

            // Only the XML parsing method is exercised, so the handler is built with a null first
            // argument.
            var files = new BravaTia.Server.Logic.Broker.BrokerHandler(null, "broker", "none").GetFilesForDownloadAndCommandsFromXml(hosts, xml, "broker");

            // One file per host, and each path names its own host, so no host is given the other
            // server's file.
            Assert.Equal(new[] { "lma:/var/log/lma.log", "lmb:/var/log/lmb.log" }, files.Select(f => f.LmHost.Hostname + ":" + f.PathOnHost).ToArray());
        }

        /// <summary>
        /// machineName is the monitored host, which lets the listener match the broker to the
        /// configured server; callers choose the broker's local time, which the clock-skew test
        /// sets ten minutes back.
        /// </summary>
        static string KeepAlive(long msgId, DateTime brokerLocalTime) =>
            $"<ULM><MESSAGE type=\"BrokerKeepAliveMessage\" msg_id=\"{msgId}\" server_local_time=\"{RemoteFlexServer.LocalTime(brokerLocalTime)}\" offline=\"false\" />" +
            $"<details machineName=\"{RemoteFlexServer.Host}\" ip=\"127.0.0.1\" brokerVersion=\"3.4.1\" javaVersion=\"1.8.0\" /></ULM>";

        [Fact]
        public void KeepAlive_FromTheBrokerOfAMonitoredServer_StoresTheBroker()
        {
            // Start makes the host a monitored one; without it the keep-alive is refused, as
            // KeepAlive_FromABrokerOfNoMonitoredServer shows.
            RemoteFlexServer.Start(_db);

            ServerDb.Post(_db.LoggingPort, KeepAlive(101, DateTime.UtcNow));

            _db.WaitFor($"SELECT CONCAT(BROKER_STATE,'|',BROKER_VERSION) FROM jalderen_brokers WHERE HOSTNAME='{RemoteFlexServer.Host}'", "OK|3.4.1");
        }

        [Fact]
        public void GetBrokerCommands_HandsTheBrokerAQueuedLicenceRemoval_ItsResultCompletesTheRemoval()
        {
            // The removal needs a stored session with handle 303 and a broker row for the host,
            // which the keep-alive creates.
            RemoteFlexServer.ReportUsage(_db);
            ServerDb.Post(_db.LoggingPort, KeepAlive(201, DateTime.UtcNow));
            _db.WaitFor($"SELECT COUNT(*) FROM jalderen_brokers WHERE HOSTNAME='{RemoteFlexServer.Host}'", "1");
            // Confirms the checkout is present before the removal, so the check at the end shows
            // the removal actually took it away.
            Assert.Contains("dave ws-d", RemoteFlexServer.Lmstat());

            // The UI removes dave's Viewer: the server has an active broker on the licence server's host, so it queues
            // the removal for that broker (LMUtils.RemoveLicense -> BrokersManager.AddRemoveLicenseCommand) and waits.
            var removal = System.Threading.Tasks.Task.Run(() => RequestProcessor.ProcessRemoveLicenseRequest(new XmlAnalyzer(
                "<ULM><MESSAGE type=\"REMOVE_LICENSE_REQUEST\" timezone=\"UTC\"/><PARAMETERS><PARAM name=\"product\">Viewer</PARAM>" +
                $"<PARAM name=\"server\">{RemoteFlexServer.Description}</PARAM><PARAM name=\"handle\">303</PARAM></PARAMETERS></ULM>", "none", null)));

            // The broker asks for its commands.
            string commands = "";
            // The removal runs on another task, so polls may return an empty reply until the
            // command is queued; they repeat every 300 ms for up to 30 s.
            for (var end = DateTime.UtcNow.AddSeconds(30); commands == "" && DateTime.UtcNow < end; Thread.Sleep(300))
                commands = ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"202\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                    $"<server_info server=\"{RemoteFlexServer.Host}\" timezone=\"UTC\" /></ULM>");
            // If no COMMAND element exists, this yields null, and the assertion then prints the
            // whole reply.
            var command = (System.Xml.XmlElement)Xml(commands).SelectSingleNode("/ULM/COMMANDS/COMMAND");
            Assert.True(command != null, commands);
            Assert.Equal("remove_license", command.GetAttribute("name"));
            Assert.Equal(RemoteFlexServer.Port.ToString(), command.GetAttribute("target_port"));
            // Handing a command over moves it to ON_PROCESS; the empty reply to the next poll
            // shows it is not handed over again.
            Assert.Equal("ON_PROCESS", StatusOf(command.GetAttribute("id")));
            // Handed over once.
            Assert.Equal("", ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"203\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                $"<server_info server=\"{RemoteFlexServer.Host}\" timezone=\"UTC\" /></ULM>"));

            // The broker runs lmutil with the command's data on the licence server and reports the result.
            string data = ((System.Xml.XmlElement)command.SelectSingleNode("COMMAND_DATA")).GetAttribute("data").Trim();
            // The data is a complete lmutil argument line: lmremove -c 27001@lmremote -h Viewer
            // lmremote 27001 303, that is feature, host, port and handle.
            Assert.Equal($"lmremove -c {RemoteFlexServer.Port}@{RemoteFlexServer.Host} -h Viewer {RemoteFlexServer.Host} {RemoteFlexServer.Port} 303", data);
            // Running it on this run's state file drops checkout 303, so the final lmstat no
            // longer lists it.
            RemoteFlexServer.Lmutil(data);
            // The result refers to the command by the id it was handed over with; status OK is
            // what completes the waiting removal.
            ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"BrokerCommandResultMessage\" msg_id=\"204\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\">" +
                $"<commandExecutionResult server=\"{RemoteFlexServer.Host}\" port=\"{RemoteFlexServer.Port}\" commandId=\"{command.GetAttribute("id")}\" status=\"OK\" message=\"removed\" /></MESSAGE></ULM>");

            // The removal request blocks until the broker's result arrives, so its task can only
            // finish after the message above.
            Assert.True(removal.Wait(TimeSpan.FromSeconds(60)), "the removal waits for the broker's result");
            Assert.Contains("Success", removal.Result);
            // The command row ends as OK, moving on from the ON_PROCESS state it had while the
            // broker held it.
            Assert.Equal("OK", StatusOf(command.GetAttribute("id")));
            Assert.DoesNotContain("dave ws-d", RemoteFlexServer.Lmstat());
        }

        [Fact]
        public void LicenseFilesUpdate_OfAServerReadFromItsLicenceFiles_StoresTheFileAndItsLicences()
        {
            // The licence files are only accepted for the second server, which reads its licences
            // from licence files.
            RemoteFlexServer.StartLicenseFileServer(_db);
            // One SERVER line naming the second server's host and port, then two INCREMENT lines,
            // which should yield two inventory features.
            const string licenseFile =
                "SERVER lmfiles 0050569A1B2C 27002\nVENDOR ARCGIS\n" +
                "INCREMENT Editor ARCGIS 10.1 1-jan-2030 7 SIGN=\"0A1B 2C3D\"\n" +
                "INCREMENT Publisher ARCGIS 10.1 permanent 2 SIGN=\"4E5F 6071\"\n";

            // crc_status "changed" marks the file as new content; the text is XML-escaped because
            // the file's quotes sit inside the info element.
            ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"LicenseFilesUpdateMessage\" msg_id=\"301\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                "<details server=\"lmfiles\" port=\"27002\" read_interval=\"60\" /><license_file_list>" +
                $"<license_file license_file_path=\"/opt/flexlm/arcgis.lic\" crc=\"1234\" crc_status=\"changed\"><info>{SecurityElement.Escape(licenseFile)}</info></license_file>" +
                "</license_file_list></ULM>");

            // Exactly one row for the path with no obsoletion date means the file is stored as the
            // current one.
            _db.WaitFor("SELECT COUNT(*) FROM jalderen_lm_license_files f JOIN jalderen_license_servers s ON s.ID=f.LICENSE_SERVER_ID " +
                "WHERE s.DESCRIPTION='flexfiles' AND f.LICENSE_FILE_PATH='/opt/flexlm/arcgis.lic' AND f.OBSOLETION_DATE_UTC IS NULL", "1");
            // The inventory names come from the INCREMENT lines, sorted by name.
            _db.WaitFor("SELECT GROUP_CONCAT(l.NAME ORDER BY l.NAME) FROM jalderen_license_inventory l JOIN jalderen_license_servers s ON s.ID=l.LICENSE_SERVER_ID " +
                "WHERE s.DESCRIPTION='flexfiles'", "Editor,Publisher");
        }

        [Fact]
        public void FileFetch_TheBrokerUploadsTheFileAsMultipart_CompletingTheFetchCommand()
        {
            RemoteFlexServer.Start(_db);
            // The host row of the broker-sampled server, which the fetch command is addressed to.
            int hostId = Convert.ToInt32(_db.Scalar("SELECT h.ID FROM jalderen_lm_hosts h JOIN jalderen_license_servers s ON s.ID=h.SERVER_ID WHERE s.DESCRIPTION=@d",
                ("@d", RemoteFlexServer.Description)));
            // The admin API's DownloadLmFile request hands its file to BrokersManager.AddFileFetchCommand.
            int taskId = CustomerMapper.Map["none"].BrokersMgr.AddFileFetchCommand(new BravaTia.Server.Services.DataContracts.LmFileForDownload
            {
                HostId = hostId, FileName = "lmgrd.log", PathOnServer = "/var/log/flexlm/lmgrd.log"
            });
            Assert.True(taskId > 0);

            // The command was added on this thread before this poll, so one poll is expected to
            // carry it, with no retry loop.
            string commands = ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"401\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                $"<server_info server=\"{RemoteFlexServer.Host}\" timezone=\"UTC\" /></ULM>");
            // Selecting by id ignores any other commands queued for the same broker.
            var command = (System.Xml.XmlElement)Xml(commands).SelectSingleNode($"/ULM/COMMANDS/COMMAND[@id='{taskId}']");
            Assert.True(command != null, commands);
            Assert.Equal("fetch_file", command.GetAttribute("name"));
            // The command's data is the file's path on the licence server's host.
            Assert.Equal("/var/log/flexlm/lmgrd.log", ((System.Xml.XmlElement)command.SelectSingleNode("COMMAND_DATA")).GetAttribute("data"));

            // The broker uploads the file with the task's id.
            string content = "15:01:02 (lmgrd) FlexNet Licensing started on lmremote\n15:01:03 (ARCGIS) OUT: \"ArcInfo\" bob@ws-pc\n";
            // A random boundary cannot occur in the file content, so the multipart parts parse
            // unambiguously.
            string boundary = "----broker" + Guid.NewGuid().ToString("N");
            // Three parts: the task id that links the upload to the command, the customer id, and
            // the file itself, with the database name in its file name.
            string body = $"--{boundary}\r\nContent-Disposition: form-data; name=\"taskId\"\r\n\r\n{taskId}\r\n" +
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"customerId\"\r\n\r\nnone\r\n" +
                $"--{boundary}\r\nContent-Disposition: form-data; name=\"file\"; filename=\"lmgrd_{_db.Name}.log\"\r\nContent-Type: text/plain\r\n\r\n{content}\r\n" +
                $"--{boundary}--\r\n";
            string reply;
            using (var http = new System.Net.Http.HttpClient())
            {
                var upload = new System.Net.Http.ByteArrayContent(System.Text.Encoding.UTF8.GetBytes(body));
                // The boundary must be declared in the content type, or the server cannot split
                // the body into parts.
                upload.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
                reply = http.PostAsync($"http://127.0.0.1:{_db.LoggingPort}/SeltaNo/", upload).Result.Content.ReadAsStringAsync().Result;
            }

            // The reply begins with a summary of one downloaded file.
            Assert.StartsWith("Download 1 files. Completed download file", reply);
            Assert.Equal("OK", StatusOf(taskId.ToString()));
            // After the upload, COMMAND_DATA holds the local path of the saved file, no longer the
            // path on the licence server's host.
            string saved = Convert.ToString(_db.Scalar("SELECT COMMAND_DATA FROM broker_lm_commands WHERE ID=@i", ("@i", taskId)));
            Assert.Equal(content, File.ReadAllText(saved));
            // The saved copy is deleted so repeated runs do not leave files behind.
            File.Delete(saved);
        }

        // --- rules and error paths the broker jobs rest on ---

        [Fact]
        public void BrokerRules_ClockSkew_UnmonitoredHosts_OfflineCommandPolls_LogReaderConsumed()
        {
            RemoteFlexServer.Start(_db);

            // A broker whose clock is more than 5 minutes off the server's is stored in TIME_ERROR, with a console alert.
            ServerDb.Post(_db.LoggingPort, KeepAlive(501, DateTime.UtcNow.AddMinutes(-10)));
            // A keep-alive stamped ten minutes in the past exceeds the 5-minute skew limit.
            _db.WaitFor($"SELECT BROKER_STATE FROM jalderen_brokers WHERE HOSTNAME='{RemoteFlexServer.Host}'", "TIME_ERROR");
            // The count covers the whole alert table, so it expects exactly one clock alert to
            // have been raised in this database.
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_easyadmin_alerts WHERE ALERT_TITLE LIKE 'Clocks are not synchronized%'")));
            ServerDb.Post(_db.LoggingPort, KeepAlive(502, DateTime.UtcNow));
            // A keep-alive with a correct clock moves the same broker row back to OK.
            _db.WaitFor($"SELECT BROKER_STATE FROM jalderen_brokers WHERE HOSTNAME='{RemoteFlexServer.Host}'", "OK");

            // Commands go only to brokers of hosts with a licence server, and never to an offline poll.
            Assert.Contains("No license manager is configured for host lm-other", ServerDb.Post(_db.LoggingPort,
                $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"503\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" /><server_info server=\"lm-other\" /></ULM>"));
            // A poll marked offline="true" is refused even from a monitored host.
            Assert.Contains("will not be processed", ServerDb.Post(_db.LoggingPort,
                $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"504\" offline=\"true\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" /><server_info server=\"{RemoteFlexServer.Host}\" /></ULM>"));

            // A port's log reader report, gzip-compressed as brokers send it, is persisted and consumed by the port's reader.
            object NextId() => _db.Scalar("SELECT AUTO_INCREMENT FROM information_schema.TABLES WHERE TABLE_SCHEMA=@s AND TABLE_NAME='jalderen_persisted_message'", ("@s", _db.Name));
            // The table's next AUTO_INCREMENT value is read because the row may already be
            // consumed, and deleted, before the test could see it.
            long before = Convert.ToInt64(NextId());
            string logReader = $"<ULM><MESSAGE type=\"LogReaderMessage\" msg_id=\"505\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                $"<server_info server=\"{RemoteFlexServer.Host}\" port=\"{RemoteFlexServer.Port}\" read_interval=\"60\" log_type=\"Debug\" vendor=\"ARCGIS\" />" +
                "<info>15:02:03 (ARCGIS) OUT: \"ArcInfo\" bob@ws-pc</info></ULM>";
            // The body is gzip-compressed and sent with a gzip Content-Encoding header.
            string reply = PostGzip(logReader);
            Assert.DoesNotContain("ErrorMessage", reply);
            // A rise of exactly one shows that the report was persisted as one row.
            Assert.Equal(before + 1, Convert.ToInt64(NextId()));
            // No remaining LogReaderMessage rows shows that the port's reader consumed the
            // persisted report.
            _db.WaitFor("SELECT COUNT(*) FROM jalderen_persisted_message WHERE MSG_TYPE='LogReaderMessage'", "0");
        }

        [Fact]
        public void LicenceRemovalByTheBroker_ThatFails_FailsTheRemoval_AndTheSessionStays()
        {
            // This test removes the session with handle 302, not 303, so the success test's
            // removal does not interfere with it.
            RemoteFlexServer.ReportUsage(_db);
            ServerDb.Post(_db.LoggingPort, KeepAlive(601, DateTime.UtcNow));
            _db.WaitFor($"SELECT COUNT(*) FROM jalderen_brokers WHERE HOSTNAME='{RemoteFlexServer.Host}'", "1");

            var removal = System.Threading.Tasks.Task.Run(() => RequestProcessor.ProcessRemoveLicenseRequest(new XmlAnalyzer(
                "<ULM><MESSAGE type=\"REMOVE_LICENSE_REQUEST\" timezone=\"UTC\"/><PARAMETERS><PARAM name=\"product\">Viewer</PARAM>" +
                $"<PARAM name=\"server\">{RemoteFlexServer.Description}</PARAM><PARAM name=\"handle\">302</PARAM></PARAMETERS></ULM>", "none", null)));
            System.Xml.XmlElement command = null;
            // The loop stops once a remove_license command is found, every 300 ms for up to 30 s;
            // empty replies are skipped because they are not XML.
            for (var end = DateTime.UtcNow.AddSeconds(30); command == null && DateTime.UtcNow < end; Thread.Sleep(300))
            {
                string commands = ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"GetBrokerCommandsMessage\" msg_id=\"602\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\" />" +
                    $"<server_info server=\"{RemoteFlexServer.Host}\" timezone=\"UTC\" /></ULM>");
                if (commands != "") command = (System.Xml.XmlElement)Xml(commands).SelectSingleNode("/ULM/COMMANDS/COMMAND[@name='remove_license']");
            }
            Assert.NotNull(command);

            // An ERROR result with lmremove's message is what makes the removal request fail.
            ServerDb.Post(_db.LoggingPort, $"<ULM><MESSAGE type=\"BrokerCommandResultMessage\" msg_id=\"603\" server_local_time=\"{RemoteFlexServer.LocalTime(DateTime.UtcNow)}\">" +
                $"<commandExecutionResult server=\"{RemoteFlexServer.Host}\" port=\"{RemoteFlexServer.Port}\" commandId=\"{command.GetAttribute("id")}\" status=\"ERROR\" message=\"lmremove: not permitted\" /></MESSAGE></ULM>");

            Assert.True(removal.Wait(TimeSpan.FromSeconds(60)), "the removal waits for the broker's result");
            Assert.Contains("Could not remove license", removal.Result);
            Assert.Equal("ERROR", StatusOf(command.GetAttribute("id")));
            // The session stays open because the broker reported failure.
            Assert.Equal(1, Convert.ToInt32(_db.Scalar("SELECT COUNT(*) FROM jalderen_used_licenses_hs WHERE HANDLE=302 AND END_TIME_UTC IS NULL")));
        }

        /// <summary>
        /// Sends a body gzip-compressed, with a gzip Content-Encoding header, to the listener's
        /// /SeltaNo/ path and returns the reply text.
        /// </summary>
        string PostGzip(string body)
        {
            var bytes = new MemoryStream();
            // leaveOpen true keeps the MemoryStream usable, and disposing the GZipStream writes
            // the final compressed block before ToArray reads it.
            using (var gzip = new System.IO.Compression.GZipStream(bytes, System.IO.Compression.CompressionMode.Compress, true))
            {
                var raw = System.Text.Encoding.UTF8.GetBytes(body);
                gzip.Write(raw, 0, raw.Length);
            }
            using (var http = new System.Net.Http.HttpClient())
            {
                var content = new System.Net.Http.ByteArrayContent(bytes.ToArray());
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/xml");
                content.Headers.ContentEncoding.Add("gzip");
                return http.PostAsync($"http://127.0.0.1:{_db.LoggingPort}/SeltaNo/", content).Result.Content.ReadAsStringAsync().Result;
            }
        }

        /// <summary>
        /// Turns the command row's integer EXECUTION_RESULT into its enum name, such as ON_PROCESS,
        /// OK or ERROR, for readable assertions.
        /// </summary>
        string StatusOf(string commandId) =>
            ((BravaTia.Server.Enums.BrokerCommandExecutionStatus)Convert.ToInt32(_db.Scalar("SELECT EXECUTION_RESULT FROM broker_lm_commands WHERE ID=@i", ("@i", commandId)))).ToString();

        /// <summary>
        /// LoadXml throws on an empty reply, which is why callers first wait for a reply that is
        /// not empty.
        /// </summary>
        static System.Xml.XmlDocument Xml(string reply)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(reply);
            return doc;
        }

        [Fact]
        public void KeepAlive_FromABrokerOfNoMonitoredServer_IsRefusedAndNotPersisted()
        {
            // LM-Unknown is not a configured host, so the listener refuses the broker.
            string keepAlive = "<ULM><MESSAGE type=\"BrokerKeepAliveMessage\" msg_id=\"7\" server_local_time=\"" +
                DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss") + "\" offline=\"false\" /><details machineName=\"LM-Unknown\" ip=\"127.0.0.1\" /></ULM>";

            string reply = ServerDb.Post(_db.LoggingPort, keepAlive);

            Assert.Contains("is not configured to be monitored by this BravaTia server", reply);
            // The reply names the host in lower case, "lm-unknown", not as sent.
            Assert.Contains("host:lm-unknown", reply);
        }

        [Fact]
        public void Message_WithoutServerLocalTime_IsRefused()
        {
            // The message has no server_local_time attribute, which the listener requires on every
            // message.
            string reply = ServerDb.Post(_db.LoggingPort,
                "<ULM><MESSAGE type=\"BrokerKeepAliveMessage\" msg_id=\"8\" /><details machineName=\"lm1\" /></ULM>");
            Assert.Contains("LmServerMessageLocalTime is not defined", reply);
        }

        /// <summary>
        /// Stops this test's listener so the next test can bind the same logging port.
        /// </summary>
        public void Dispose() => _listener.Stop();
    }
}
