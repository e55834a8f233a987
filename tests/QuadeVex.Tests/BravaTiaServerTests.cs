/*
 * Runs QuadeVex.BravaTia.Server.exe as a separate process through ServiceRun, with a scripted
 * lmstat state and a database that is cleared first, and checks the results through SQL (Scalar),
 * HTTP posts and lmutil. The BravaTiaServerRun fixture starts one service for the class and waits
 * until the cycler has stored all four scripted ARC/INFO checkouts. Tests then use the UI and
 * agent listeners, release and remove licences through lmutil, and read the rows the service
 * writes. One test starts a second service with a blank logger setting. Another reaches private
 * static state by reflection and adds a log4net appender so that it can act as the cycler's timer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using QuadeVex.BravaTia.Server;
using Xunit;
using static QuadeVex.Tests.ServiceRun;

namespace QuadeVex.Tests
{
    /// <summary>QuadeVex.BravaTia.Server as a full version: cycler, UI and agents listeners, licence release.</summary>
    public sealed class BravaTiaServerRun : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so both ports are known when they are
        /// passed to the service configuration.
        /// </summary>
        public readonly int UiPort = TestPorts.FreePort(), AgentPort = TestPorts.FreePort();
        public readonly ServiceRun Run;

        /// <summary>
        /// Each Checkout takes a user, a host, a handle and how long the licence has been held.
        /// Alice's 5 matches the 4 to 7 minute window checked later, and hank's 30 makes his
        /// licence the hung one.
        /// </summary>
        public BravaTiaServerRun()
        {
            // The database is cleared first, so the count of 4 below comes only from this
            // service's first read.
            ClearDb();
            // Settings come as name/value pairs after the lmstat state and the product mapping
            // XML.
            Run = new ServiceRun("QuadeVex.BravaTia.Server.exe",
                LmState(Feature("ARC/INFO", 10, Checkout("alice", "ws-ui", 101, 5), Checkout("carol", "ws-agent", 102, 2),
                                Checkout("hank", "ws-hung", 103, 30), Checkout("bob", "ws-gone", 104, 3))),
                "<PRODUCT extensionname=\"ArcMap\" lmname=\"ARC/INFO\"/>",
                "db_location", Db, "lm_path", LmTools, "license_chek_interval", "1000",
                "ui_listener_port", UiPort.ToString(), "agent_listener_port", AgentPort.ToString(),
                "maintain_lm_independently", "True", "send_email_alerts", "False");
            // Construction blocks until all four checkouts are in JALDEREN_USED_LICENSES; every
            // test starts from that state.
            Run.WaitFor(() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM JALDEREN_USED_LICENSES")) == 4, "the first lmstat read");
        }

        /// <summary>
        /// Stops the service once, after the last test of the class.
        /// </summary>
        public void Dispose() { Run.Dispose(); }
    }

    /// <summary>
    /// Test classes that share this collection name do not run at the same time, so they cannot
    /// interfere through the shared database.
    /// </summary>
    [Collection("QuadeVex.BravaTia database")]
    public class BravaTiaServerTests : IClassFixture<BravaTiaServerRun>
    {
        private readonly BravaTiaServerRun _server;

        public BravaTiaServerTests(BravaTiaServerRun server) { _server = server; }

        /// <summary>
        /// Builds only the opening &lt;ULM&gt; and the self-closing SENDER element; callers append
        /// the MESSAGE and the closing &lt;/ULM&gt;. Any extra attributes are placed just before
        /// "/&gt;", so Sender("ws-agent", " username=\"carol\"") yields hostname, hostip, then
        /// username.
        /// </summary>
        private static string Sender(string host, string extra = "")
        {
            return "<ULM><SENDER hostname=\"" + host + "\" hostip=\"127.0.0.1\"" + extra + "/>";
        }

        [Fact]
        public void CyclerStoresLmstatUsageInFirebirdOnItsTimer()
        {
            // The scripted quantity of 10 must appear as the open inventory row, the one whose
            // DATE_TO is still null.
            Assert.Equal(10, Scalar("SELECT QUANTITY FROM JALDEREN_LICENSE_INVENTORY WHERE NAME='ARC/INFO' AND VENDOR='ARCGIS' AND DATE_TO IS NULL"));
            DateTime start = (DateTime)Scalar("SELECT START_TIME FROM JALDEREN_USED_LICENSES WHERE USER_NAME='alice' AND HOSTNAME='ws-ui' AND HANDLE=101");
            // The window from 4 to 7 minutes brackets the scripted 5 minutes, which allows for
            // clock skew and for the time spent starting up.
            Assert.InRange(DateTime.Now - start, TimeSpan.FromMinutes(4), TimeSpan.FromMinutes(7));

            // bob's licence is released: a later read moves his usage to the history table.
            Lmutil(_server.Run, "lmremove -c 27000@127.0.0.1 -h ARC/INFO 127.0.0.1 27000 104");
            // Removing handle 104 releases bob's licence. The next timer read must move his row to
            // the _HS table.
            _server.Run.WaitFor(() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM JALDEREN_USED_LICENSES_HS WHERE USER_NAME='bob'")) == 1, "bob in history");
            // Checked after the wait, so bob has already left the live table rather than being in
            // both tables.
            Assert.Equal(0, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM JALDEREN_USED_LICENSES WHERE USER_NAME='bob'")));
        }

        [Fact]
        public void UiListenerAnswersActiveUsersAndUsagePerUser()
        {
            // No parameters are sent; the reply lists every user with an active licence.
            string users = Post(_server.UiPort, "<ULM><MESSAGE type=\"UI_ACTIVE_PROCESSES_REQ\"/></ULM>");
            Assert.Contains("<USER name=\"alice\" />", users);
            Assert.Contains("<USER name=\"carol\" />", users);

            string usage = Post(_server.UiPort, "<ULM><MESSAGE type=\"UI_USER_USAGE_REQUEST\"/><PARAMETERS><PARAM name=\"username\">alice</PARAM></PARAMETERS></ULM>");
            Assert.Contains("hostname=\"ws-ui\"", usage);
            Assert.Contains("vendor=\"ARCGIS\" server=\"127.0.0.1\" name=\"ARC/INFO\"", usage);
            // The per-user request filters by the username parameter, so carol's session must not
            // appear.
            Assert.DoesNotContain("carol", usage);

            // An unknown message type is answered with an error text, not by dropping the
            // connection.
            Assert.Contains("Server Error", Post(_server.UiPort, "<ULM><MESSAGE type=\"NO_SUCH_REQUEST\"/></ULM>"));
        }

        [Fact]
        public void AgentsListenerTakesCycleInfo()
        {
            // An AliveRequest is answered with agent settings, and hideagentexitoption is one of
            // them.
            Assert.Contains("hideagentexitoption", Post(_server.AgentPort, Sender("ws-agent") +
                "<MESSAGE type=\"AliveRequest\"><PARAM type=\"useridletime\">0</PARAM></MESSAGE></ULM>"));

            // The process attributes on SENDER identify the process that the cycle info describes.
            string policy = Post(_server.AgentPort, Sender("ws-agent", " process_id=\"4242\" process_name=\"ArcMap.exe\" username=\"carol\" sessionid=\"1\"") +
                "<MESSAGE type=\"CycleInfoRequest\"><PARAM type=\"product\">ArcMap</PARAM><PARAM type=\"idletime\">0</PARAM></MESSAGE></ULM>");
            // The returned policy carries a cycle time of 300000 and echoes the process id back to
            // the agent.
            Assert.Contains("<PARAM type=\"cycletime\">300000</PARAM>", policy);
            Assert.Contains("process_id=\"4242\"", policy);
            // The stored product row for process 4242 must point at the current ARC/INFO inventory
            // row.
            Assert.Equal(Scalar("SELECT ID FROM JALDEREN_LICENSE_INVENTORY WHERE NAME='ARC/INFO' AND DATE_TO IS NULL"),
                Scalar("SELECT PP.LICENSE_ID FROM JALDEREN_PROCESS_PRODUCTS PP JOIN JALDEREN_AGENT_PROCESSES AP ON PP.PROCESS_ID = AP.ID " +
                       "WHERE AP.COMPUTER_HOSTNAME='ws-agent' AND AP.PROCESS_ID=4242 AND PP.PRODUCT_NAME='ArcMap'"));
        }

        [Fact]
        public void HungLicenceOfAnAgentStationIsRemovedThroughLmremove()
        {
            // ws-hung runs an agent whose processes claim no product, so hank's 30-minute-old ARC/INFO licence is hung.
            Post(_server.AgentPort, Sender("ws-hung") + "<MESSAGE type=\"AliveRequest\"><PARAM type=\"useridletime\">0</PARAM></MESSAGE></ULM>");
            // The only process reported is explorer.exe, with no product parameter, so no process
            // on ws-hung claims ARC/INFO.
            Post(_server.AgentPort, Sender("ws-hung", " process_id=\"7\" process_name=\"explorer.exe\"") +
                "<MESSAGE type=\"CycleInfoRequest\"><PARAM type=\"idletime\">0</PARAM></MESSAGE></ULM>");

            // lmstat is polled until hank no longer appears, which shows that the service ran
            // lmremove against the shared state.
            _server.Run.WaitFor(() => !Lmutil(_server.Run, "lmstat -c 27000@127.0.0.1 -a").Contains("hank"), "lmremove of hank's licence");
            // The kill is recorded after lmremove returns.
            _server.Run.WaitFor(() => Scalar("SELECT SUCCESSFUL FROM JALDEREN_LICENSE_KILL_HS WHERE STATION_NAME='ws-hung' AND HANDLE='103'") as string == "T", "the recorded kill");
        }

        [Fact]
        public void ServiceWithABlankLoggerConfigSettingStillStarts()
        {
            // This run gets its own ports and a database file named after the port, so it does not
            // touch the fixture's service.
            int uiPort = TestPorts.FreePort();
            // An empty lmstat state and an empty product mapping; logger_config_file is set to an
            // empty string.
            using (ServiceRun run = new ServiceRun("QuadeVex.BravaTia.Server.exe", LmState(""), "",
                "db_location", Path.Combine(Path.GetTempPath(), "quadevex-none-" + uiPort + ".fdb"), "lm_path", LmTools, "logger_config_file", "",
                "ui_listener_port", uiPort.ToString(), "agent_listener_port", TestPorts.FreePort().ToString()))
            {
                string reply = null;
                // A WebException means the listener is not up yet, so WaitFor retries. The first
                // reply that arrives ends the wait.
                run.WaitFor(() => { try { reply = Post(uiPort, "<ULM><MESSAGE type=\"NO_SUCH_REQUEST\"/></ULM>"); return true; } catch (System.Net.WebException) { return false; } }, "the UI listener");
                // A reply shows that the service started and handled a request despite the blank
                // setting.
                Assert.Contains("Server Error", reply);
            }
        }

        /// <summary>
        /// A UI request that needs fresh data raises the cycler's refresh flag and waits for its signal; here the cycler
        /// ticks at each of the request's log lines (answering a raised flag at once), so the signal may come right after
        /// the flag is raised.
        /// </summary>
        [Theory]
        [InlineData("ProcessLicenseInfoRequest")]
        [InlineData("ProcessActiveProductsRequest")]
        public void RefreshRequestIsReleasedWhenTheCyclerAnswersItsFlagAtOnce(string request)
        {
            // refreshRequested and syncEvent are private static fields of BravaTia_Services,
            // reached by reflection.
            FieldInfo flag = typeof(BravaTia_Services).GetField("refreshRequested", BindingFlags.Static | BindingFlags.NonPublic);
            var syncEvent = (ManualResetEvent)typeof(BravaTia_Services).GetField("syncEvent", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            // The appender is added to the repository of the server's assembly. Each log line from
            // RequestProcessor then acts as one cycler tick that answers a raised flag at once.
            log4net.Config.BasicConfigurator.Configure(log4net.LogManager.GetRepository(typeof(BravaTia_Services).Assembly),
                new CyclerTick(() => { if ((bool)flag.GetValue(null)) { syncEvent.Set(); flag.SetValue(null, false); } }));
            // The request method is invoked with a null argument on a background thread.
            // Exceptions that the method throws after its wait arrive wrapped in
            // TargetInvocationException and are ignored, since only the release counts.
            Thread thread = new Thread(() => { try { typeof(RequestProcessor).GetMethod(request).Invoke(null, new object[] { null }); } catch (TargetInvocationException) { } }) { IsBackground = true };
            thread.Start();
            // Ten seconds to return. A thread still blocked after that means the signal came too
            // early and was missed.
            bool released = thread.Join(10000);
            // Set after the join, so a thread that is still blocked is released and cannot hold
            // the event for later tests.
            syncEvent.Set();
            Assert.True(released, request + " still waits for the refresh signal");
        }

        private sealed class CyclerTick : log4net.Appender.AppenderSkeleton
        {
            private readonly Action _tick;
            public CyclerTick(Action tick) { _tick = tick; }
            /// <summary>
            /// Only events logged by RequestProcessor count as ticks; log lines from other classes
            /// do nothing.
            /// </summary>
            protected override void Append(log4net.Core.LoggingEvent e) { if (e.LoggerName == typeof(RequestProcessor).FullName) _tick(); }
        }

        /// <summary>
        /// Runs lmutil from LmTools with LMTOOLS_STATE set to this run's state, so it reads and
        /// changes the same scripted licences as the service. Returns all of its standard output.
        /// </summary>
        internal static string Lmutil(ServiceRun run, string arguments)
        {
            var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(LmTools, "lmutil"), arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["LMTOOLS_STATE"] = run.State;
            using (var process = System.Diagnostics.Process.Start(start))
                return process.StandardOutput.ReadToEnd();
        }
    }
}
