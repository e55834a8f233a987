using System;
using System.Collections.Concurrent;
using QuadeVex.ULM.Shared.TcpLib;
using Xunit;
using static QuadeVex.Tests.ServiceRun;

// Under Mono, on a loaded machine, the agent's listener (047 TcpLib, an asynchronous accept) now and then leaves a
// pushed connection in its accept queue while the other test classes' sockets open and close beside it: the test
// classes of this assembly run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadeVex.Tests
{
    public sealed class UlmServerRun : IDisposable
    {
        public readonly int Port = TestPorts.FreePort();
        public readonly ServiceRun Run;

        public UlmServerRun()
        {
            Run = new ServiceRun("QuadeVex.ULM.Server.exe", State(1),
                "<PRODUCT extensionname=\"ArcMap\" lmname=\"ARC/INFO\"/><PRODUCT extensionname=\"ArcReader\" lmname=\"Viewer\"/>",
                "port", Port.ToString(), "lm_path", LmTools, "lm_arguments", "lmstat -a -c 27000@127.0.0.1",
                "license_chek_interval", "1000", "default_idle_timeout_in_minutes", "1", "default_trashhold", "80");
            Run.WaitFor(() => Send(Port, "<ULM/>"), "the TCP server");
        }

        /// <summary>ARC/INFO: 2 licences, the given number in use; Viewer: its only licence in use.</summary>
        public static string State(int arcInfoInUse)
        {
            return LmState(Feature("ARC/INFO", 2, arcInfoInUse == 1 ? new[] { Checkout("ann", "ws1", 1, 5) }
                                                                : new[] { Checkout("ann", "ws1", 1, 5), Checkout("ben", "ws2", 2, 5) }) +
                           "," + Feature("Viewer", 1, Checkout("cid", "ws3", 3, 5)));
        }

        /// <summary>Sends one message as the ULM agent does; true when the server answered "ok".</summary>
        public static bool Send(int port, string message)
        {
            TcpClient client = new TcpClient();
            client.Connect("127.0.0.1", port);
            bool ok = client.Send(message);
            client.Disconnect();
            return ok;
        }

        public void Dispose() { Run.Dispose(); }
    }

    public class UlmServerTests : IClassFixture<UlmServerRun>
    {
        private readonly UlmServerRun _server;
        private readonly BlockingCollection<string> _pushed = new BlockingCollection<string>();
        private readonly int _agentPort = TestPorts.FreePort();
        // The agent's own listener, as the ULM agent (048) opens it; held by the test as the agent holds it.
        private readonly TcpServer _agent = new TcpServer();

        public UlmServerTests(UlmServerRun server)
        {
            _server = server;
            _agent.Listen(_agentPort, 10);
            _agent.OnDataReceived += (sender, message) => _pushed.Add(message);
        }

        private void Alive(string host, int idleSeconds)
        {
            Assert.True(UlmServerRun.Send(_server.Port, "<ULM><SENDER hostname=\"" + host + "\" hostip=\"127.0.0.1\"/><MESSAGE type=\"ImAlive\">" +
                "<PARAM type=\"listenport\">" + _agentPort + "</PARAM><PARAM type=\"useridletime\">" + idleSeconds + "</PARAM></MESSAGE></ULM>"));
        }

        private void CycleInfo(string host, int pid, string product, int idleSeconds)
        {
            Assert.True(UlmServerRun.Send(_server.Port, "<ULM><SENDER hostname=\"" + host + "\" process_id=\"" + pid + "\" process_name=\"" + product +
                ".exe\"/><MESSAGE type=\"CYCLE_INFO\"><PARAM type=\"product\">" + product + "</PARAM><PARAM type=\"idletime\">" + idleSeconds + "</PARAM></MESSAGE></ULM>"));
        }

        /// <summary>
        /// The server handles each message on a pool thread (a cycle info may overtake the alive that
        /// registers its agent) and its licence table is empty while the reader refills it, so the
        /// message is repeated until the server pushes something to the agent.
        /// </summary>
        private string PushAfter(Action send)
        {
            string message = null;
            for (int i = 0; i < 30 && message == null; i++)
            {
                send();
                _pushed.TryTake(out message, 700); // out of step with the reader's 1 s timer
            }
            Assert.True(message != null, "nothing was pushed to the agent. Service log:\n" + _server.Run.Log);
            return message;
        }

        [Fact]
        public void ReaderRunsTheToolOnItsTimer()
        {
            Alive("ws-reader", 0);
            Assert.Contains("type=\"POLICY\"", PushAfter(() => CycleInfo("ws-reader", 11, "ArcMap", 120)));
            string none;
            Assert.False(_pushed.TryTake(out none, 1500), "ARC/INFO is only half used, yet: " + none);

            _server.Run.WriteState(UlmServerRun.State(2));
            System.Threading.Thread.Sleep(2000); // the reader's timer runs lmstat every second
            string shutdown = PushAfter(() => CycleInfo("ws-reader", 11, "ArcMap", 120));
            Assert.Contains("type=\"SELFSHUTDOWN\"", shutdown);
            Assert.Contains("process_id=\"11\"", shutdown);
        }

        [Fact]
        public void AliveAgentReceivesThePushedResult()
        {
            Alive("ws-alive", 0);
            Assert.Contains("<PARAM type=\"cycletime\">60000</PARAM>", PushAfter(() => CycleInfo("ws-alive", 22, "ArcReader", 0)));

            // idle past the timeout while the only Viewer licence is held
            string shutdown = PushAfter(() => Alive("ws-alive", 120));
            Assert.Contains("type=\"SELFSHUTDOWN\"", shutdown);
            Assert.Contains("process_id=\"22\"", shutdown);
        }

        [Fact]
        public void ClosedProcessIsGoneOnTheNextHeartbeat()
        {
            Alive("ws-closed", 0);
            Assert.Contains("type=\"POLICY\"", PushAfter(() => CycleInfo("ws-closed", 44, "ArcReader", 0)));

            // the extension's close message, as the agent forwards it
            Assert.True(UlmServerRun.Send(_server.Port, "<ULM><SENDER hostname=\"ws-closed\" hostip=\"127.0.0.1\" process_id=\"44\" process_name=\"ArcReader.exe\"/>" +
                "<MESSAGE type=\"CLOSE_VIA_EXTENSION\"><PARAM type=\"reason\">NormalClose</PARAM></MESSAGE></ULM>"));
            _server.Run.WaitFor(() => _server.Run.Log.Contains("Removing process ArcReader.exe (44)"), "the close message");

            // idle past the timeout while the only Viewer licence is held: nothing left to shut down
            Alive("ws-closed", 120);
            string none;
            Assert.False(_pushed.TryTake(out none, 1500), "the closed process was shut down again: " + none);
        }

        [Fact]
        public void MalformedMessageIsAnsweredOkAndIgnored()
        {
            Assert.True(UlmServerRun.Send(_server.Port, "<ULM><MESSAGE type="));
            Assert.True(UlmServerRun.Send(_server.Port, "<ULM><MESSAGE type=\"NO_SUCH_TYPE\"/></ULM>"));
            Alive("ws-malformed", 0);
            Assert.Contains("process_id=\"33\"", PushAfter(() => CycleInfo("ws-malformed", 33, "ArcMap", 0)));
        }
    }
}
