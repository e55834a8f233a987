/*
 * Runs the server's alerts handler end to end. Each test stores licence servers and alert rules
 * through the server's repositories, runs one handler cycle by reflection, then checks the
 * database, the query strings the SMS listener recorded, and the mail directory. The constructor
 * points the customer's settings at local mail and SMS endpoints and disables all existing rules;
 * Dispose writes back the first value seen for each changed setting. Names carry a random suffix
 * from Unique, so queries can filter by title and sent messages by text even though the tables are
 * shared. Sending happens after a cycle returns, so results are awaited with WaitFor rather than
 * read at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// A loopback stand-in for the Clickatell HTTP gateway (GET .../sendmsg?user=&amp;password=&amp;api_id=&amp;to=&amp;text=),
    /// started by the test on a free port; it answers "ID: ..." or, when told to, "ERR: ...", as the gateway does.
    /// </summary>
    sealed class SmsGateway : IDisposable
    {
        /// <summary>
        /// Bound only to the loopback address on a port chosen at construction, so nothing outside
        /// the machine reaches it.
        /// </summary>
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Holds the query string of every request received, in arrival order, and is never
        /// cleared; For filters it by rule name so each test sees only its own messages.
        /// </summary>
        public readonly ConcurrentQueue<System.Collections.Specialized.NameValueCollection> Requests = new ConcurrentQueue<System.Collections.Specialized.NameValueCollection>();
        /// <summary>
        /// Set by the test thread and read by the Serve thread for each request, hence volatile;
        /// when true every reply is an error text, otherwise a new random ID.
        /// </summary>
        public volatile bool Refuse;
        public string Url { get; }

        public SmsGateway()
        {
            int port = TestPorts.FreePort();
            // Url is the full send path given to the handler, while the listener prefix ends at
            // /http/, so that path and any other under it are accepted.
            Url = $"http://127.0.0.1:{port}/http/sendmsg";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/http/");
            _listener.Start();
            // A background thread, so the blocking accept loop does not keep the process alive
            // after the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose stops or closes the listener; returning here ends
                // the loop and the thread.
                try { c = _listener.GetContext(); } catch { return; }
                // The request is recorded before the reply is written, so a caller that has read
                // its answer will already find the request in the queue.
                Requests.Enqueue(c.Request.QueryString);
                byte[] reply = Encoding.ASCII.GetBytes(Refuse ? "ERR: 001, Authentication failed" : "ID: " + Guid.NewGuid().ToString("N"));
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        }

        /// <summary>
        /// Matches on the text parameter, which carries the rule name; a request without text
        /// counts as empty and never matches a non-empty name.
        /// </summary>
        public IEnumerable<System.Collections.Specialized.NameValueCollection> For(string ruleName) =>
            Requests.Where(q => (q["text"] ?? "").Contains(ruleName));

        /// <summary>
        /// Stopping ends the loop in Serve; errors from a listener that is already closed are
        /// ignored so the rest of the disposal still runs.
        /// </summary>
        public void Dispose() { try { _listener.Stop(); _listener.Close(); } catch { } }
    }

    /// <summary>
    /// Alerts (AlertsHandler): rules stored through the server's repositories, licence servers stored and their status
    /// changed as LMHandler does (LicenseServerRepository.UpdateServerStatus), then one cycle of the alerts timer
    /// (AlertsHandler.DoWork, what its timer calls). E-mail goes to the SMTP stand-in (stubs/smtp, 127.0.0.1:2525), SMS to
    /// a loopback gateway named in the setting the handler reads (sms_server_url).
    /// </summary>
    [Collection("server")]
    public sealed class AlertsTests : IDisposable
    {
        const string Cust = "none";
        /// <summary>
        /// Directory where the mail receiver writes each message as an .eml file; the environment
        /// variable overrides the default path.
        /// </summary>
        static readonly string MailDir = Environment.GetEnvironmentVariable("SMTP_STUB_DIR") ?? "/tmp/smtp-stub";
        readonly ServerDb _db;
        /// <summary>
        /// xUnit creates the class once per test, so each test gets its own listener on a new port
        /// and an empty request queue.
        /// </summary>
        readonly SmsGateway _sms = new SmsGateway();

        public AlertsTests(ServerDb db)
        {
            _db = db;
            // The SMTP receiver must be running before any cycle tries to send mail.
            ServerDb.Run("sh", Path.Combine(ServerDb.Root, "stubs", "smtp", "start.sh"));
            // The e-mail/SMS settings as an administrator sets them; put back after each test.
            Set("email_server", "127.0.0.1");
            Set("email_port", Environment.GetEnvironmentVariable("SMTP_STUB_PORT") ?? "2525");
            Set("email_from", "bravatia@example.test");
            Set("sms_server_url", _sms.Url);
            Set("sms_username", "smsuser");
            Set("sms_pwd", "smspwd");
            Set("sms_clickatell_api_id", "3456");
            // Rules of other tests stay out of this test's cycles.
            _db.Exec("UPDATE jalderen_alerts_rules SET ENABLED='0'");
        }

        /// <summary>
        /// Keeps the value each setting had before its first Set in this instance; later Sets of
        /// the same name do not overwrite it, so Dispose restores the original rather than an
        /// intermediate value.
        /// </summary>
        readonly Dictionary<string, string> _saved = new Dictionary<string, string>();

        void Set(string name, string value)
        {
            // All settings belong to the customer "none", the same one every repository here is
            // opened with.
            var config = CustomerMapper.Map[Cust].Config;
            if (!_saved.ContainsKey(name)) _saved[name] = config.Get(name);
            config.SetValue(name, value);
        }

        public void Dispose()
        {
            // Settings are restored before the listener is closed.
            foreach (var kv in _saved) CustomerMapper.Map[Cust].Config.SetValue(kv.Key, kv.Value);
            _sms.Dispose();
        }

        [Fact]
        public void LicenseServerGoingDown_FiresTheRule_MailAndSmsAreSent_AndTheAlertIsStored()
        {
            string name = Unique("ls");
            var server = AddServer(name, LicenseManagerStatus.UP);
            var rule = AddRule(Unique("rule"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers, new List<string> { name },
                Destination(AlertRuleDestinationType.Email, "ops@example.test"), Destination(AlertRuleDestinationType.SMS, "+15550001;+15550002"));

            // First cycle with the server UP: the rule is checked, which fills LAST_CHECK_TIME,
            // but must not fire.
            RunAlertsCycle();
            Assert.NotNull(Scalar("SELECT LAST_CHECK_TIME FROM jalderen_alerts_rules WHERE ID=@id", rule.ID));
            // Gives any asynchronous sending time to finish, since a zero count read too early
            // would pass regardless.
            Thread.Sleep(1500);
            Assert.Equal(0L, AlertsStored(rule.Name));

            // The licence server stops answering: the status LMHandler writes.
            new LicenseServerRepository(Cust).UpdateServerStatus(LicenseManagerStatus.DOWN, DateTime.UtcNow, "lmgrd is not running", server.ID, null, null);
            // Second cycle, now with the server DOWN.
            RunAlertsCycle();

            WaitFor(() => AlertsStored(rule.Name) == 1, "the alert row");
            var types = Column("SELECT d.DESTINATION_TYPE FROM jalderen_alerts_destinations d JOIN jalderen_alerts a ON a.ID=d.ALERT_ID WHERE a.ALERT_TITLE=@t", rule.Name);
            // One row per destination that was sent; sorting makes the comparison independent of
            // the order the rows were stored in.
            Assert.Equal(new[] { "Email", "SMS" }, types.OrderBy(t => t));

            var sms = Assert.Single(_sms.For(rule.Name));
            // The destination address separates numbers with ';' and the gateway receives them
            // separated by ','.
            Assert.Equal("+15550001,+15550002", sms["to"]);
            Assert.Equal("smsuser", sms["user"]);
            Assert.Equal("3456", sms["api_id"]);
            Assert.Contains("[Severity: Alert]", sms["text"]);

            // Mail is written to disk by the receiver, so it is polled for rather than read
            // directly.
            string mail = WaitForMail(rule.Name);
            Assert.Contains("To: ops@example.test", mail);
            Assert.Contains("From: bravatia@example.test", mail);
            Assert.Contains("Subject: BravaTia Alerts System Message: " + rule.Name, mail);
        }

        /// <summary>
        /// Each row gives a label, the server status, the server's ENABLED flag, and whether the
        /// rule names a different, nonexistent server; in each row the server is up, disabled, or
        /// not the one named.
        /// </summary>
        public static IEnumerable<object[]> QuietCases => new[]
        {
            new object[] { "up", LicenseManagerStatus.UP, '1', false },
            new object[] { "disabled", LicenseManagerStatus.DOWN, '0', false },
            new object[] { "other-server", LicenseManagerStatus.DOWN, '1', true },
        };

        /// <summary>The condition counts only enabled servers that are DOWN/UNKNOWN and, when it names servers, only those.</summary>
        [Theory]
        [MemberData(nameof(QuietCases))]
        public void Rule_DoesNotFire_ForAServerThatIsUp_Disabled_OrNotNamed(string label, LicenseManagerStatus status, char enabled, bool nameAnotherServer)
        {
            string name = Unique(label);
            AddServer(name, status, enabled);
            var rule = AddRule(Unique("quiet"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers,
                new List<string> { nameAnotherServer ? Unique("absent") : name }, Destination(AlertRuleDestinationType.SMS, "+15550003"));

            // One cycle; afterwards the rule must have been checked but not fired.
            RunAlertsCycle();

            Assert.NotNull(Scalar("SELECT LAST_CHECK_TIME FROM jalderen_alerts_rules WHERE ID=@id", rule.ID));
            Thread.Sleep(1500);
            Assert.Equal(0L, AlertsStored(rule.Name));
            Assert.Empty(_sms.For(rule.Name));
        }

        /// <summary>
        /// "Notify on first occurrence only": while the server stays down the destination is not sent again; once a
        /// cycle finds the rule not met, the next failure is sent again.
        /// </summary>
        [Fact]
        public void SuppressDuplicates_SendsOncePerOutage()
        {
            string name = Unique("flap");
            var server = AddServer(name, LicenseManagerStatus.DOWN);
            var sms = Destination(AlertRuleDestinationType.SMS, "+15550004");
            // '1' turns on suppression for this destination only.
            sms.SuppressDuplicates = '1';
            var rule = AddRule(Unique("once"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers, new List<string> { name }, sms);
            var status = new LicenseServerRepository(Cust);

            RunAlertsCycle();
            WaitFor(() => AlertsStored(rule.Name) == 1, "the first alert");
            Thread.Sleep(500); // the sending task marks the rule as sent after storing the alert
            RunAlertsCycle();
            // While the rule stays met, the second cycle still stores an alert row, but the SMS is
            // not sent again, so the gateway holds one request.
            WaitFor(() => AlertsStored(rule.Name) == 2, "the second cycle's alert row");
            Assert.Single(_sms.For(rule.Name));

            // With the server back up, the next cycle finds the rule not met, which clears the
            // suppression.
            status.UpdateServerStatus(LicenseManagerStatus.UP, DateTime.UtcNow, "", server.ID, DateTime.UtcNow, null);
            RunAlertsCycle();
            status.UpdateServerStatus(LicenseManagerStatus.DOWN, DateTime.UtcNow, "down again", server.ID, null, null);
            RunAlertsCycle();
            // The second outage sends again, for two requests in total.
            WaitFor(() => _sms.For(rule.Name).Count() == 2, "the SMS of the second outage");
        }

        /// <summary>A gateway answer other than "ID:" means the SMS was not sent: only the e-mail is recorded.</summary>
        [Fact]
        public void SmsRefusedByTheGateway_IsNotRecorded_TheMailStillIs()
        {
            string name = Unique("refused");
            AddServer(name, LicenseManagerStatus.DOWN);
            var rule = AddRule(Unique("refused"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers, new List<string> { name },
                Destination(AlertRuleDestinationType.Email, "ops@example.test"), Destination(AlertRuleDestinationType.SMS, "+15550005"));
            // From now on every gateway reply starts with ERR.
            _sms.Refuse = true;

            RunAlertsCycle();

            WaitFor(() => AlertsStored(rule.Name) == 1, "the alert row");
            // The SMS is still attempted once; only its destination row is missing.
            Assert.Single(_sms.For(rule.Name));
            var types = Column("SELECT d.DESTINATION_TYPE FROM jalderen_alerts_destinations d JOIN jalderen_alerts a ON a.ID=d.ALERT_ID WHERE a.ALERT_TITLE=@t", rule.Name);
            Assert.Equal(new[] { "Email" }, types);
        }

        /// <summary>
        /// A rule is checked only when its cron frequency falls within the coming polling interval; a frequency that
        /// does not parse skips that rule alone.
        /// </summary>
        [Theory]
        [InlineData("0 0 30 2 *")]   // 30 February: never
        [InlineData("not a cron")]
        public void RuleOutsideItsFrequency_OrWithAnUnreadableOne_IsNotChecked(string frequency)
        {
            string name = Unique("freq");
            AddServer(name, LicenseManagerStatus.DOWN);
            var skipped = AddRule(Unique("skipped"), frequency, AlertRuleConditionType.NotConnectedLicenseManagers, new List<string> { name },
                Destination(AlertRuleDestinationType.SMS, "+15550006"));
            // A second rule that is due every minute, on the same down server, shows that the
            // cycle did run, so the skipped rule's silence is not a matter of timing.
            var checkedRule = AddRule(Unique("checked"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers, new List<string> { name },
                Destination(AlertRuleDestinationType.SMS, "+15550007"));

            RunAlertsCycle();

            WaitFor(() => AlertsStored(checkedRule.Name) == 1, "the alert of the rule that is due");
            // A rule that was never checked keeps LAST_CHECK_TIME null.
            Assert.Null(Scalar("SELECT LAST_CHECK_TIME FROM jalderen_alerts_rules WHERE ID=@id", skipped.ID));
            Assert.Equal(0L, AlertsStored(skipped.Name));
        }

        /// <summary>
        /// Unlicensed for alerts (as here), AlertsHandler.Start first disables every rule that has a condition other than
        /// NotConnectedLicenseManagers; a rule watching licence servers only stays on.
        /// </summary>
        [Fact]
        public void Unlicensed_DisablesRulesNeedingTheAlertsFeature_KeepsLicenseServerRules()
        {
            // Servers are passed as null here, so neither rule names any server; AddRule creates
            // both enabled.
            var usage = AddRule(Unique("usage"), "* * * * *", AlertRuleConditionType.FeatureUsageByPercentage, null, Destination(AlertRuleDestinationType.SMS, "+15550008"));
            var servers = AddRule(Unique("servers"), "* * * * *", AlertRuleConditionType.NotConnectedLicenseManagers, null, Destination(AlertRuleDestinationType.SMS, "+15550009"));

            // The outcome is read straight from the ENABLED column of each rule.
            CustomerMapper.Map[Cust].AlertsHandler.DisableNotLicensedRules();

            Assert.Equal("0", Scalar("SELECT ENABLED FROM jalderen_alerts_rules WHERE ID=@id", usage.ID));
            Assert.Equal("1", Scalar("SELECT ENABLED FROM jalderen_alerts_rules WHERE ID=@id", servers.ID));
        }

        /// <summary>
        /// A rule on a feature of one key (as HASP and other licence managers tell features apart) keeps the key when the
        /// rule is stored and read back, as the alerts handler reads it.
        /// </summary>
        [Fact]
        public void RuleOnAFeatureWithAnAdditionalKey_KeepsTheKeyWhenStoredAndReadBack()
        {
            // Enabled '0' keeps this rule out of the alerts cycles run by other tests.
            var rule = new AlertRule { Name = Unique("keyed"), Enabled = '0', Severity = AlertSeverity.Alert, Frequency = "* * * * *", CustomFrequency = '0', LastUpdateTime = DateTime.UtcNow, Destinations = new List<AlertRuleDestination>() };
            var condition = new AlertRuleCondition { Type = AlertRuleConditionType.FeatureUsageByPercentage, Order = 1, Rule = rule, AlertRuleConditionParameters = new AlertRuleConditionParameters
                { Features = new List<FeatureVendorServer> { new FeatureVendorServer { Feature = "SENTINEL", Vendor = "HASP", Version = "AllVersions", AdditionalKey = "987654321" } } } };
            // Parameters are stored as a serialized string, so it must be built before Add;
            // reading back needs the inverse call, DeserializeParametersString.
            condition.SerializeParametersString();
            rule.Conditions = new List<AlertRuleCondition> { condition };
            int id = new AlertRuleRepository(Cust).Add(rule);

            // Single() also asserts that the rule was stored with exactly one condition.
            var back = new AlertRuleRepository(Cust).GetRuleConditions(id).Single();
            back.DeserializeParametersString();
            Assert.Equal("987654321", back.AlertRuleConditionParameters.Features.Single().AdditionalKey);
        }

        // ---- helpers ----

        static string Unique(string what) => "alerts-" + what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>One cycle of the alerts timer: what AlertsHandlerTimer_Elapsed runs.</summary>
        static void RunAlertsCycle()
        {
            var handler = CustomerMapper.Map[Cust].AlertsHandler;
            // DoWork is non-public, so it is found by reflection; an exception inside it reaches
            // the caller wrapped in TargetInvocationException.
            typeof(AlertsHandler).GetMethod("DoWork", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(handler, null);
        }

        static LicenseServer AddServer(string description, LicenseManagerStatus status, char enabled = '1')
        {
            var server = new LicenseServer
            {
                Description = description, Status = status, StatusDescription = status.ToString(), StatusDateUTC = DateTime.UtcNow,
                Enabled = enabled, LmType = "FlexLM", SampleRate = 60, IsTriad = '0', TimeZone = "UTC",
            };
            // One host on port 27000, linked back to its server so both are stored together.
            server.LMHosts.Add(new LMHost { Hostname = description + ".example.test", Port = 27000, LicServer = server });
            using (var session = BravaTia.Server.DAL.Repositories.SessionProducer.Instance.OpenSession(Cust))
            using (var tx = session.BeginTransaction())
            {
                // Add runs inside this session and transaction; the row is kept only once Commit
                // runs.
                new LicenseServerRepository(Cust).Add(server, session);
                tx.Commit();
            }
            // Callers later use the returned object's ID to change the server's status.
            return server;
        }

        /// <summary>
        /// Every destination may send at any minute, without suppression or involved entities,
        /// unless a test changes a field afterwards.
        /// </summary>
        static AlertRuleDestination Destination(AlertRuleDestinationType type, string address) => new AlertRuleDestination
        {
            Type = type, Address = address, TimePattern = "* * * * *", CustomPattern = '0', SuppressDuplicates = '0', IncludeInvolvedEntities = '0',
        };

        static AlertRule AddRule(string name, string frequency, AlertRuleConditionType type, List<string> servers, params AlertRuleDestination[] destinations)
        {
            var rule = new AlertRule { Name = name, Enabled = '1', Severity = AlertSeverity.Alert, Frequency = frequency, CustomFrequency = '0', LastUpdateTime = DateTime.UtcNow };
            // The condition's only parameter is the server list, which may be null.
            var condition = new AlertRuleCondition { Type = type, Order = 1, Rule = rule, AlertRuleConditionParameters = new AlertRuleConditionParameters { Servers = servers } };
            condition.SerializeParametersString();
            rule.Conditions = new List<AlertRuleCondition> { condition };
            int order = 0;
            // Destinations are numbered from 1 in argument order; in the first test Email gets 1
            // and SMS gets 2.
            foreach (var d in destinations) { d.Rule = rule; d.Order = ++order; }
            rule.Destinations = destinations.ToList();
            // The new ID is stored on the rule so tests can query its row by ID.
            rule.ID = new AlertRuleRepository(Cust).Add(rule);
            return rule;
        }

        object Scalar(string sql, int id)
        {
            var v = _db.Scalar(sql, ("@id", id));
            // Null and DBNull become null, DateTime is kept as is, and anything else becomes its
            // string form, so ENABLED compares as "0" or "1" whatever type the driver returns.
            return v == null || v is DBNull ? null : v is DateTime ? v : v.ToString();
        }

        /// <summary>
        /// Counts stored alerts by title; the title is the rule name, which Unique makes distinct
        /// for each test.
        /// </summary>
        long AlertsStored(string title) => Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_alerts WHERE ALERT_TITLE=@t", ("@t", title)));

        List<string> Column(string sql, string title)
        {
            var result = new List<string>();
            // Opens a new connection for each call and binds the title to @t, the only parameter
            // these queries use.
            using (var c = new MySql.Data.MySqlClient.MySqlConnection(_db.ConnectionString))
            using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(sql, c))
            {
                c.Open();
                cmd.Parameters.AddWithValue("@t", title);
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) result.Add(r.GetString(0));
            }
            return result;
        }

        static void WaitFor(Func<bool> done, string what, int seconds = 30)
        {
            // Polls every 200 ms and throws after the given number of seconds (30 by default);
            // done is checked again after each sleep before the deadline, so a condition met right
            // at the deadline still passes.
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        static string WaitForMail(string ruleName)
        {
            string found = null;
            // found is assigned inside the lambda, so the text of the first .eml file containing
            // the rule name is returned; a missing directory counts as not found yet.
            WaitFor(() => (found = Directory.Exists(MailDir)
                ? Directory.GetFiles(MailDir, "*.eml").Select(File.ReadAllText).FirstOrDefault(m => m.Contains(ruleName)) : null) != null,
                "the alert e-mail in " + MailDir);
            return found;
        }
    }
}
