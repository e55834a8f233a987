/*
 * Runs the BravaTia server in demo mode with e-mail alerts sent to a local SMTP sink. It checks
 * that an idle process holding the only ARC/INFO licence produces one alert mail and one
 * message-history row. The test first waits for the server's reader to record the usage from the
 * lmutil state, and only then sends the agent messages.
 */
using System;
using System.Linq;
using Xunit;
using static QuadeVex.Tests.ServiceRun;

namespace QuadeVex.Tests
{
    /// <summary>QuadeVex.BravaTia.Server as a light (demo) version, which mails instead of closing idle processes.</summary>
    [Collection("QuadeVex.BravaTia database")]
    public class BravaTiaIdleMailTests
    {
        [Fact]
        public void IdleProcessHoldingAScarceLicenceIsMailed()
        {
            // The tables are emptied first so the counts below see only this test's rows.
            ClearDb();
            int agentPort = TestPorts.FreePort();
            using (SmtpSink smtp = new SmtpSink())
            using (ServiceRun run = new ServiceRun("QuadeVex.BravaTia.Server.exe",
                LmState(Feature("ARC/INFO", 1, Checkout("dave", "ws-idle", 201, 5))),
                "<PRODUCT extensionname=\"ArcMap\" lmname=\"ARC/INFO\"/>",
                "db_location", Db, "lm_path", LmTools, "license_chek_interval", "1000",
                "ui_listener_port", TestPorts.FreePort().ToString(), "agent_listener_port", agentPort.ToString(),
                "bravatia_demo_version", "True", "send_email_alerts", "True", "default_idle_timeout_in_minutes", "1",
                "email_server", "127.0.0.1", "email_port", smtp.Port.ToString(), "email_recipient", "admin@example.org"))
            {
                // Until the reader has stored dave's usage, the cycle info below would find no
                // licence to report on.
                run.WaitFor(() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM JALDEREN_USED_LICENSES WHERE USER_NAME='dave'")) == 1, "dave's usage");
                string sender = "<ULM><SENDER hostname=\"ws-idle\" hostip=\"127.0.0.1\" process_id=\"77\" process_name=\"ArcMap.exe\" username=\"dave\" sessionid=\"1\"/>";
                Post(agentPort, sender + "<MESSAGE type=\"AliveRequest\"><PARAM type=\"useridletime\">1900</PARAM></MESSAGE></ULM>");
                // 120 s idle (timeout 60 s) on the only ARC/INFO licence (100% > 80% threshold).
                Post(agentPort, sender + "<MESSAGE type=\"CycleInfoRequest\"><PARAM type=\"product\">ArcMap</PARAM><PARAM type=\"idletime\">120</PARAM></MESSAGE></ULM>");

                run.WaitFor(() => smtp.Mails.Count > 0, "the idle-process mail");
                // Single also checks that exactly one mail was sent.
                string mail = smtp.Mails.Single();
                Assert.Contains("To: admin@example.org", mail);
                Assert.Contains("ws-idle", mail);
                Assert.Contains("has an idle process", mail);
                Assert.Equal(1, Convert.ToInt32(Scalar("SELECT COUNT(*) FROM JALDEREN_MESSAGES_HS WHERE HOSTNAME='ws-idle' AND MESSAGE_TYPE=4")));
            }
        }
    }
}
