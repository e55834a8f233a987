/*
 * Checks the maintenance jobs by their stored effects. Licence servers come from
 * StoredUsage.AddServer, and each test looks up its host's ID through the returned LMHost. After
 * each job the test reads the broker_lm_commands or cleanup rows back through Server.Sql, whose
 * text output puts each column after a tab. The administer-host test then plays the broker's poll
 * through the customer's BrokersMgr to see the queued command leave the NEW state. Cleanup runs in
 * the background, so its test polls the cleanup row until it is finished. The refusal cases log in
 * a fresh user through RolesTests.Login and turn ACL on.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Licence-server hosts and brokers, and the clean-up of stored data: the jobs UIListener.PerformRequest hands to
    // RequestProcessor after its licence gate, without ACL (session null, useACL false) unless a test says otherwise.
    [Collection("server")]
    public class MaintenanceTests : UiJobTest
    {
        /// <summary>
        /// The shared fixture is passed to UiJobTest, which provides Request, Xml, TypeOf, Unique
        /// and Server.Sql.
        /// </summary>
        public MaintenanceTests(ServerFixture server) : base(server) { }

        // ADMINISTER_HOST queues the command for the host's broker (stored, status NEW); the broker's next
        // GetBrokerCommands is answered with it (BrokerHandler.ProcessGetBrokerCommandsMessage), after which it is
        // ON_PROCESS.
        [Fact]
        public void AdministerHost_QueuesTheCommandForTheHostsBroker()
        {
            // A unique broker host lets GetBrokerHandler(host) below find this test's broker and
            // no other.
            string host = Unique("brk");
            // AddServer stores exactly one LMHost for the server; its ID is known only after it is
            // stored.
            LMHost lmHost = StoredUsage.AddServer(Unique("lm-adm-"), host, 27001).LMHosts[0];

            // The Host element names the stored LMHost by ID. The job runs with a null session and
            // ACL off, so it is not refused for rights.
            var reply = RequestProcessor.ProcessAdministerHostRequest(Request("ADMINISTER_HOST_REQUEST",
                $"<Host id=\"{lmHost.ID}\" action=\"reread\"/>"), null, false);

            Assert.Equal(MessageTypes.Success, TypeOf(reply));
            // The message repeats the action and the host:port of the LMHost, here port 27001.
            Assert.Equal($"reread request received for {host}:27001", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // The expected text is the row's two columns as integers, separated by a tab: the
            // reread command and the NEW status.
            Assert.Equal($"{(int)BrokerCommands.reread}\t{(int)BrokerCommandExecutionStatus.NEW}",
                Server.Sql($"SELECT COMMAND, EXECUTION_RESULT FROM broker_lm_commands WHERE HOST_ID={lmHost.ID}").Trim());

            var sent = new XmlDocument();
            // This calls the handler's poll answer just as the broker's GetBrokerCommands would,
            // and returns the commands as XML text.
            sent.LoadXml(CustomerMapper.Map[Customer].BrokersMgr.GetBrokerHandler(host).ProcessGetBrokerCommandsMessage());
            var command = (XmlElement)sent.SelectSingleNode("//COMMAND");
            Assert.Equal("reread", command.GetAttribute("name"));
            // The target port comes from the LMHost the command was queued for.
            Assert.Equal("27001", command.GetAttribute("target_port"));
            // Handing the command out moves its row from NEW to ON_PROCESS, so the same row is not
            // in the NEW state for the next poll.
            Assert.Equal(((int)BrokerCommandExecutionStatus.ON_PROCESS).ToString(),
                Server.Sql($"SELECT EXECUTION_RESULT FROM broker_lm_commands WHERE HOST_ID={lmHost.ID}").Trim());
        }

        [Fact]
        public void AdministerHost_UnknownHostOrUserWithoutTheServerRight_QueuesNothing()
        {
            // This server gets its own port, 27002, and its own host, apart from the queueing
            // test.
            LMHost lmHost = StoredUsage.AddServer(Unique("lm-adm-"), Unique("brk"), 27002).LMHosts[0];
            // A freshly created, logged-in user; the "Action is not permitted" assertion below
            // expects this user to lack the server right.
            var session = RolesTests.Login(Unique("noadmin"));

            // No host with id 987654 is created by the test, so the job finds no host to
            // administer.
            var unknown = RequestProcessor.ProcessAdministerHostRequest(Request("ADMINISTER_HOST_REQUEST",
                "<Host id=\"987654\" action=\"stop\"/>"), null, false);
            // Passing the session with ACL on makes the job check the user's right on this server.
            var denied = RequestProcessor.ProcessAdministerHostRequest(Request("ADMINISTER_HOST_REQUEST",
                $"<Host id=\"{lmHost.ID}\" action=\"stop\"/>"), session, true);

            Assert.Equal("Host does not exist", Xml(unknown).SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Equal("Action is not permitted", Xml(denied).SelectSingleNode("/ULM/MESSAGE").InnerText);
            // One count covers both ids, so a result of 0 shows that neither call queued a
            // command.
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM broker_lm_commands WHERE HOST_ID IN (987654, {lmHost.ID})").Trim());
        }

        // CLEANUP_LM_DATA (history): the licence sessions and denials of the chosen period are deleted day by day in the
        // background; data outside the period stays. The sessions stand for what the licence-server sampling stores.
        [Fact]
        public void CleanupHistory_DeletesTheChosenPeriodOnly()
        {
            // The mark is written as HOSTNAME and as FEATURE_NAME so this test's rows can be found
            // again.
            string mark = Unique("cleanhost");
            // Each table gets one row inside the requested period and one row months later,
            // outside it.
            Server.Sql("INSERT INTO jalderen_used_licenses_hs (HOSTNAME, START_TIME_UTC, END_TIME_UTC) VALUES " +
                $"('{mark}', '2001-03-01 10:00:00', '2001-03-01 12:00:00'), ('{mark}', '2001-06-01 10:00:00', '2001-06-01 12:00:00');" +
                $"INSERT INTO jalderen_denials (FEATURE_NAME, DATE_UTC) VALUES ('{mark}', '2001-03-02 09:00:00'), ('{mark}', '2001-06-02 09:00:00');");
            string name = Unique("clean");

            // Times are sent as "year,month,day,hour,minute,second". The period covers only the
            // first session and the first denial.
            var reply = RequestProcessor.ProcessCleanupDataRequest(Request("CLEANUP_LM_DATA_REQUEST",
                $"<CLEANUP name=\"{name}\" description=\"2001 spring\"><HISTORY run=\"true\" start_time=\"2001,2,28,0,0,0\" end_time=\"2001,3,3,0,0,0\"/></CLEANUP>"),
                null, false);
            // The reply only confirms the start; the deletion goes on in the background after the
            // call returns.
            Assert.Equal("Cleanup process started", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);

            // The clock bounds the wait below to 60 seconds.
            var clock = Stopwatch.StartNew();
            // The loop polls every 250 ms until the cleanup row's END_TIME_UTC is set. An empty or
            // "NULL" result means the row is not finished yet. Reaching the time limit does not
            // fail here; the assertions that follow do.
            while (Server.Sql($"SELECT END_TIME_UTC FROM jalderen_data_cleanup WHERE PROCESS_NAME='{name}'").Trim() is var end
                   && (end == "" || end == "NULL") && clock.Elapsed < TimeSpan.FromSeconds(60))
                Thread.Sleep(250);

            // Comparing the whole output with one value also proves the row inside the period is
            // gone, since a second row would add a second line.
            Assert.Equal("2001-06-01 10:00:00", Server.Sql($"SELECT START_TIME_UTC FROM jalderen_used_licenses_hs WHERE HOSTNAME='{mark}'").Trim());
            Assert.Equal("2001-06-02 09:00:00", Server.Sql($"SELECT DATE_UTC FROM jalderen_denials WHERE FEATURE_NAME='{mark}'").Trim());
            // The row records the History type, with 1 record found and 1 handled (the in-period
            // session).
            Assert.Equal("History\t1\t1", Server.Sql($"SELECT CLEANUP_TYPE, MAX_RECORDS, NUM_OF_REC_HANDLED FROM jalderen_data_cleanup WHERE PROCESS_NAME='{name}'").Trim());
        }

        [Fact]
        public void Cleanup_SameNameAgainOrUserWithoutTheRight_IsRefused()
        {
            // The period lies far back, where this test stores nothing, so the cleanup has nothing
            // of other tests to remove.
            string name = Unique("clean");
            string body = $"<CLEANUP name=\"{name}\"><HISTORY run=\"true\" start_time=\"1990,1,1,0,0,0\" end_time=\"1990,1,2,0,0,0\"/></CLEANUP>";
            // The first run must start, so that its name is taken before the repeat.
            Assert.Equal("Cleanup process started", Xml(RequestProcessor.ProcessCleanupDataRequest(Request("CLEANUP_LM_DATA_REQUEST", body), null, false))
                .SelectSingleNode("/ULM/MESSAGE").InnerText);

            // Same body and same name: this request is refused because the name is not unique.
            var again = RequestProcessor.ProcessCleanupDataRequest(Request("CLEANUP_LM_DATA_REQUEST", body), null, false);
            // The name is swapped for a new one, so only the missing right of the logged-in user
            // can refuse this request with ACL on.
            var denied = RequestProcessor.ProcessCleanupDataRequest(Request("CLEANUP_LM_DATA_REQUEST",
                body.Replace(name, Unique("clean"))), RolesTests.Login(Unique("noclean")), true);

            Assert.Equal("Process name is not unique. Please enter a different name and try again", Xml(again).SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Equal("You do not have permissions to execute the cleanup process.", Xml(denied).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }
    }
}
