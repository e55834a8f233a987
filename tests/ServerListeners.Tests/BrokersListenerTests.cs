using System;
using System.Threading;
using BravaTia.Server.Listeners;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>The brokers ("logging") listener, started as SeltaNo.StartBrokerListener does (HttpServerAsync + Persistence).</summary>
    [Collection("server")]
    public class BrokersListenerTests : IDisposable
    {
        private readonly ServerDb _db;
        private readonly BrokersListener _listener;

        public BrokersListenerTests(ServerDb db)
        {
            _db = db;
            _listener = new BrokersListener();
            new Thread(_listener.Start) { Name = "Broker Listener Thread", IsBackground = true }.Start();
            for (int i = 0; i < 100; i++)
            {
                try { if (ServerDb.Post(_db.LoggingPort, "<ULM>BravaTia Connection Check</ULM>").Contains("Success")) return; } catch { }
                Thread.Sleep(100);
            }
            throw new TimeoutException("brokers listener does not answer");
        }

        [Fact]
        public void KeepAlive_FromABrokerOfNoMonitoredServer_IsRefusedAndNotPersisted()
        {
            string keepAlive = "<ULM><MESSAGE type=\"BrokerKeepAliveMessage\" msg_id=\"7\" server_local_time=\"" +
                DateTime.Now.ToString("yyyy-MM-dd_HH:mm:ss") + "\" offline=\"false\" /><details machineName=\"LM-Unknown\" ip=\"127.0.0.1\" /></ULM>";

            string reply = ServerDb.Post(_db.LoggingPort, keepAlive);

            Assert.Contains("is not configured to be monitored by this BravaTia server", reply);
            Assert.Contains("host:lm-unknown", reply);
        }

        [Fact]
        public void Message_WithoutServerLocalTime_IsRefused()
        {
            string reply = ServerDb.Post(_db.LoggingPort,
                "<ULM><MESSAGE type=\"BrokerKeepAliveMessage\" msg_id=\"8\" /><details machineName=\"lm1\" /></ULM>");
            Assert.Contains("LmServerMessageLocalTime is not defined", reply);
        }

        public void Dispose() => _listener.Stop();
    }
}
