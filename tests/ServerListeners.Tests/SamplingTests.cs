using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// Server-side sampling: a FLEXlm licence server with server_side_sampling 1, polled by its LMHandler on the
    /// handler's timer through the FLEXlm plug-in, which runs lmutil from the lm_path setting (here stubs/lmtools'
    /// lmutil stand-in, on a state file of this test). The servers and the setting come in as the configuration tool
    /// sends them (UPDATE_BRAVATIA_CONFIG); ProcessServerConfigurationChanges only hands the servers on to
    /// LMsSupervisor.StartMonitorServers after its licensed-ports check, so the test calls StartMonitorServers itself
    /// (the licensed path), as the supervisor does.
    /// </summary>
    [Collection("server")]
    public class SamplingTests : IDisposable
    {
        const string Host = "127.0.0.1";
        static readonly string LmPath = Path.Combine(ServerDb.Root, "stubs", "lmtools");
        readonly ServerDb _db;
        readonly int _port = 28000 + new Random().Next(1000);
        readonly string _stateFile = Path.Combine(Path.GetTempPath(), "sampling_lmtools_" + Guid.NewGuid().ToString("N") + ".json");
        readonly string _previousState = Environment.GetEnvironmentVariable("LMTOOLS_STATE");
        readonly List<LMHandler> _handlers = new List<LMHandler>();

        public SamplingTests(ServerDb db)
        {
            _db = db;
            // The stand-in reads the state file LMTOOLS_STATE names (put back after the test: the broker tests use their own).
            Environment.SetEnvironmentVariable("LMTOOLS_STATE", _stateFile);
        }

        public void Dispose()
        {
            foreach (var handler in _handlers) handler.RequestStop();
            Environment.SetEnvironmentVariable("LMTOOLS_STATE", _previousState);
            try { File.Delete(_stateFile); } catch { }
        }

        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);

        // lmutil prints the checkout start in local time.
        static string Ago(int minutes) => DateTime.Now.AddMinutes(-minutes).ToString("yyyy-MM-ddTHH:mm");

        /// <summary>
        /// The licence manager on 127.0.0.1:_port (down or up with ARC/INFO and Viewer), and one more on _port+1. Vendor
        /// daemon adskflex: the FLEXlm plug-in gives ARCGIS features DUP_GROUP REPRISE, which FeatureKeyComparer does not
        /// match with the stored licences (loaded as UPPER_CASE_NAME_AND_VENDOR), so those are made anew on every changed output.
        /// </summary>
        void State(int arcInfoTotal, string arcInfoCheckouts, string viewerCheckouts, bool down = false) => File.WriteAllText(_stateFile,
            ("{'servers': [{'port': " + _port + ", 'hosts': ['" + Host + "'], 'version': '11.16.2', 'down': " + (down ? "true" : "false") +
             ", 'vendors': [{'name': 'adskflex', 'features': [" +
             "{'name': 'ARC/INFO', 'version': '10.1', 'total': " + arcInfoTotal + ", 'expiry': '1-jan-2030', 'checkouts': [" + arcInfoCheckouts + "]}," +
             "{'name': 'Viewer', 'version': '10.1', 'total': 5, 'expiry': '1-jan-2030', 'checkouts': [" + viewerCheckouts + "]}]}]}," +
             "{'port': " + (_port + 1) + ", 'hosts': ['" + Host + "'], 'version': '11.16.2', 'vendors': [{'name': 'adskflex', 'features': [" +
             "{'name': 'Viewer', 'version': '10.1', 'total': 3, 'expiry': '1-jan-2030', 'checkouts': []}]}]}]}").Replace('\'', '"'));

        static string Checkout(string user, string host, int handle, int minutesAgo, int count = 1) =>
            $"{{'user': '{user}', 'host': '{host}', 'display': '{host}', 'version': '10.1', 'handle': {handle}, 'start': '{Ago(minutesAgo)}', 'count': {count}}}";

        static string ServerConfig(string description, int port, char serverSideSampling) =>
            $"<SERVERCONFIG id=\"-1\" description=\"{description}\" timezone=\"UTC\" enabled=\"1\" sampleRate=\"2\" is_triad=\"0\" licensemanager=\"FLEXlm\" " +
            $"has_license_file=\"0\" server_side_sampling=\"{serverSideSampling}\"><HOST id=\"\" hostname=\"{Host}\" port=\"{port}\"/></SERVERCONFIG>";

        /// <summary>
        /// What BravaTia_Services.StartBravaTia and SeltaNo.Start run unlicensed (the licence check, the LM supervisors), the
        /// configuration tool's Apply with the FLEXlm lm_path (a plug-in setting, category Plugin) and the new servers, which
        /// the licensed-ports check refuses, then the licensed path: StartMonitorServers with the servers' requests.
        /// </summary>
        void Monitor(params string[] serverConfigs)
        {
            // The plug-ins file names plugins/ relative to the program's folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            BravaTiaLicensingManager.Instance("none").Start();
            if (!CustomerMapper.Map["none"].LmsSupervisor.SupervisorUP)
                CustomerMapper.StartLMsSupervisors(false);

            var analyzer = new XmlAnalyzer("<ULM><MESSAGE type=\"UPDATE_BRAVATIA_CONFIG_REQUEST\" timezone=\"UTC\"/>" +
                $"<CONFIG name=\"lm_path\" type=\"System.String\" value=\"{LmPath}\" category=\"5\"/>" + string.Concat(serverConfigs) + "</ULM>", "none", null);
            string reply = RequestProcessor.ProcessUpdateConfig(analyzer, false, null, true);
            // The setting is stored; the servers are not: unlicensed, the licensed-ports check refuses them.
            Assert.Equal(LmPath, _db.Scalar("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='lm_path'"));
            Assert.Contains("type=\"Error", reply);
            var servers = analyzer.AnalyzeLicenseServerRequest();
            Assert.Equal(0L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_license_servers WHERE DESCRIPTION=@d", ("@d", servers[0].Description))));

            // Behind the gate: what ProcessServerConfigurationChanges hands on (a configuration request per new server).
            LMHandler.InitLoggerDefaultParams();
            var supervisor = CustomerMapper.Map["none"].LmsSupervisor;
            supervisor.StartMonitorServers(new List<LicenseServer>(), servers.Select(s => new LicenseServerConfigurationRequest(s, DateTime.UtcNow)).ToList());
            for (var end = DateTime.UtcNow.AddSeconds(60); _handlers.Count < servers.Count; Thread.Sleep(200))
            {
                _handlers.Clear();
                _handlers.AddRange(supervisor.LMHandlers.Where(h => servers.Any(s => s.Description == h.ConfigServer.Description)));
                if (DateTime.UtcNow > end) throw new TimeoutException("no handler for the licence servers");
            }
        }

        /// <summary>The open sessions of a server: user@host:feature*count, by user.</summary>
        static string OpenSessions(string server) =>
            "SELECT IFNULL(GROUP_CONCAT(CONCAT(u.USER_NAME,'@',s.HOSTNAME,':',l.NAME,'*',s.NUM_OF_LICENSES) ORDER BY u.USER_NAME), '') " +
            "FROM jalderen_used_licenses_hs s JOIN jalderen_users u ON u.ID=s.USER_ID JOIN jalderen_license_inventory l ON l.ID=s.LICENSE_ID " +
            "JOIN jalderen_license_servers v ON v.ID=l.LICENSE_SERVER_ID WHERE s.END_TIME_UTC IS NULL AND v.DESCRIPTION='" + server + "'";

        static string Quantity(string server, string feature) =>
            "SELECT IFNULL(MAX(l.QUANTITY), 0) FROM jalderen_license_inventory l JOIN jalderen_license_servers v ON v.ID=l.LICENSE_SERVER_ID " +
            "WHERE l.DATE_TO_UTC IS NULL AND l.NAME='" + feature + "' AND v.DESCRIPTION='" + server + "'";

        static string Status(string server) => "SELECT UPPER(STATUS_CODE) FROM jalderen_license_servers WHERE DESCRIPTION='" + server + "'";

        [Fact]
        public void ServerSideSampling_StoresTheLicencesInUseOfTheLicenceManager_AndFollowsItsState()
        {
            string server = Unique("flexsampled");
            State(2, "", "");
            Monitor(ServerConfig(server, _port, '1'));
            Assert.Equal("1", Convert.ToString(_db.Scalar("SELECT SERVER_SIDE_SAMPLING FROM jalderen_license_servers WHERE DESCRIPTION=@d", ("@d", server))));

            // The handler's timer runs lmutil lmstat: its first output makes the server's features (licence inventory).
            _db.WaitFor(Quantity(server, "ARC/INFO"), "2");
            _db.WaitFor(Quantity(server, "Viewer"), "5");
            _db.WaitFor(Status(server), "UP");

            // alice checks out ARC/INFO: the next output's licence in use lands in the DB.
            State(2, Checkout("alice", "ws1", 101, 0), "");
            _db.WaitFor(OpenSessions(server), "alice@ws1:ARC/INFO*1");

            // The licence manager's state changes: alice checks in, bob takes two Viewers, ARC/INFO grows to 4.
            State(4, "", Checkout("bob", "ws2", 102, 1, 2));
            _db.WaitFor(OpenSessions(server), "bob@ws2:Viewer*2");
            _db.WaitFor(Quantity(server, "ARC/INFO"), "4");
            // alice's session is closed (kept with its end time), not dropped.
            Assert.Equal(1L, Convert.ToInt64(_db.Scalar(
                "SELECT COUNT(*) FROM jalderen_used_licenses_hs s JOIN jalderen_users u ON u.ID=s.USER_ID JOIN jalderen_license_inventory l ON l.ID=s.LICENSE_ID " +
                "JOIN jalderen_license_servers v ON v.ID=l.LICENSE_SERVER_ID WHERE u.USER_NAME='alice' AND s.END_TIME_UTC IS NOT NULL AND v.DESCRIPTION=@d", ("@d", server))));
        }

        [Fact]
        public void TheTimer_MarksAnUnreachableLicenceManagerDown_AndLeavesABrokerSampledServerToItsBroker()
        {
            string down = Unique("flexdown"), byBroker = Unique("flexbroker");
            State(2, "", "", down: true);
            Monitor(ServerConfig(down, _port, '1'), ServerConfig(byBroker, _port + 1, '0'));

            // lmstat cannot connect: the server is DOWN, with lmutil's reason, and has no features.
            _db.WaitFor(Status(down), "DOWN");
            Assert.Contains("Cannot connect", Convert.ToString(_db.Scalar("SELECT STATUS_DESCRIPTION FROM jalderen_license_servers WHERE DESCRIPTION=@d", ("@d", down))));
            Assert.Equal("0", _db.Scalar(Quantity(down, "ARC/INFO")).ToString());

            // Its licence manager comes up: the next sample reads it.
            State(2, "", "");
            _db.WaitFor(Status(down), "UP");
            _db.WaitFor(Quantity(down, "ARC/INFO"), "2");

            // server_side_sampling 0: its handler runs no timer, so the licence manager that is up is never queried here.
            Assert.Equal("0", _db.Scalar(Quantity(byBroker, "Viewer")).ToString());
            Assert.NotEqual("UP", _db.Scalar(Status(byBroker)).ToString());
        }
    }
}
