using System;
using System.Threading;
using System.Xml;
using BravaTia.Server.Listeners;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>The agents listener (AgentsListener), started as SeltaNo.StartAgentsListener does, answering on loopback.</summary>
    [Collection("server")]
    public class AgentsListenerTests : IDisposable
    {
        private readonly ServerDb _db;
        private readonly AgentsListener _listener;

        public AgentsListenerTests(ServerDb db)
        {
            _db = db;
            _listener = new AgentsListener();
            new Thread(_listener.Start) { Name = "Agent Listener Thread", IsBackground = true }.Start();
            WaitServing(_db.AgentPort);
        }

        internal static void WaitServing(int port)
        {
            for (int i = 0; i < 100; i++)
            {
                try { if (ServerDb.Post(port, "<ULM>Connection Check</ULM>").Contains("Success")) return; } catch { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("listener on port " + port + " does not answer");
        }

        static string Sender(string host, string user) =>
            $"<SENDER hostname=\"{host}\" hostip=\"127.0.0.1\" username=\"{user}\" agentversion=\"9.1.0\" agentutc=\"{DateTime.UtcNow:o}\" />";

        [Fact]
        public void Heartbeat_IsAnsweredWithTheAgentPolicy_AndTheAgentUserIsKnown()
        {
            Assert.Equal("", ServerDb.Post(_db.AgentPort, "<ULM><MESSAGE type=\"ClientAlive\" /></ULM>"));

            string reply = ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-hb", "alice") +
                "<MESSAGE type=\"HEARTBEAT\"><PARAM type=\"useridletime\">12</PARAM></MESSAGE></ULM>");
            var doc = new XmlDocument();
            doc.LoadXml(reply);
            Assert.Null(doc.SelectSingleNode("/ULM/MESSAGE[@type='ErrorMessage']"));
            Assert.NotNull(doc.SelectSingleNode("/ULM/MESSAGE"));
        }

        [Fact]
        public void ProcessCycle_IsHandledForMonitoredProcesses_AndRefusedForOthers()
        {
            _db.Exec("INSERT INTO jalderen_monitored_procs (PROC_NAME, PROC_DESC, VENDOR, ENABLED, IS_DELETED, TRACK_IDLE_TIMES, MIN_INACTIVITY_TIME_MINUTES, RELEASE_METHOD, " +
                     "CYCLE_TIME_SECONDS, MINIMUM_IDLE_TIME_MINUTES, RELEASE_THRESHOLD, CPU_RATE, USER_RATE, IO_RATE, SHUT_IDLE_SESSIONS, CONSIDER_CPU, FAKED) " +
                     "VALUES ('arcmap.exe', 'ArcMap', 'ARCGIS', '1', '0', '1', 5, 'None', 300, 30, 80, 5, 5, 5, '0', '0', '0')");
            BravaTia.Server.DAL.Cache.MonitoredProcessService.CachedEntityChanged(null);
            // The heartbeat makes the agent user known; a cycle of an unknown agent user is dropped.
            ServerDb.Post(_db.AgentPort, "<ULM>" + Sender("ws-pc", "bob") + "<MESSAGE type=\"HEARTBEAT\" /></ULM>");

            string now = BravaTia.Shared.Tools.Date2Num(DateTime.UtcNow.AddMinutes(-5), true).ToString(System.Globalization.CultureInfo.InvariantCulture);
            string Cycle(string process) => "<ULM>" + Sender("ws-pc", "bob") + "<MESSAGE type=\"ProcessCycleInfo\" />" +
                $"<MESSAGE type=\"APPLICATION_CYCLE\"><PROCESS id=\"4242\" name=\"{process}\" release_method=\"None\" idle_time=\"0\" " +
                $"process_start_time_utc=\"{now}\" process_sample_time_utc=\"{now}\" /></MESSAGE></ULM>";

            string refused = ServerDb.Post(_db.AgentPort, Cycle("notepad.exe"));
            Assert.Contains("not configured to monitor notepad.exe", refused);

            string handled = ServerDb.Post(_db.AgentPort, Cycle("arcmap.exe"));
            Assert.StartsWith("<ULM", handled);
            Assert.DoesNotContain("ErrorMessage", handled);
        }

        public void Dispose() => _listener.Stop();
    }
}
