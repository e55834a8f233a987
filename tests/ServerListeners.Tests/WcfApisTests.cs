/*
 * Exercises the server's WCF admin, router and subscription services in two ways. Some tests open
 * a real service host and call it over loopback HTTP. Others call the request-processor operations
 * directly with a SoapAnalyzer built the way the licence gate builds it, which reaches code that
 * the gate refuses on this unlicensed server. WcfJobTest starts the "none" customer's licensing
 * manager before any test, runs host Start and Stop on a separate thread, and supplies helpers to
 * add a user, build an analyzer and POST DataContract XML. Every test that opens a host stops it
 * in a finally block, so the port is free for the next test in the "server" collection. Names get
 * a GUID suffix so reruns against the same database do not collide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.ServiceModel;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.DAL.Repositories.Router;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.DataContracts.Subscription;
using BravaTia.Server.Services.OperationContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// What the WCF jobs share: the services as SeltaNo.Start opens them (same constructor, port from the "none"
    /// customer's DB config), called on loopback; and, for the admin operations the licence gate
    /// (UIService.AnalyzeRequest) shuts here, the SoapAnalyzer built from the request as the gate builds it and the
    /// RequestProcessor call AdminAPI makes after the gate.
    /// </summary>
    public abstract class WcfJobTest
    {
        /// <summary>
        /// The collection fixture; tests read the api and router ports from it and check stored
        /// rows through its Scalar.
        /// </summary>
        protected readonly ServerDb Db;

        /// <summary>
        /// xUnit builds a new test-class instance for every test, so this runs before each one. The
        /// lock on the type stops two constructors from both seeing IsStarted false and starting
        /// the manager twice.
        /// </summary>
        protected WcfJobTest(ServerDb db)
        {
            Db = db;
            // BravaTia_Services.StartBravaTia runs the product licence check before SeltaNo.Start; it finds no licence.
            lock (typeof(WcfJobTest))
                if (!BravaTiaLicensingManager.Instance("none").IsStarted) BravaTiaLicensingManager.Instance("none").Start();
        }

        /// <summary>
        /// Runs a service's Start or Stop on a thread of its own, as SeltaNo.Start runs on the server's start-up thread:
        /// under Mono, opening a ServiceHost leaves an ambient System.Transactions scope on the calling thread (completed
        /// once the host closes), and MySql.Data's Open reads Transaction.Current, so later database work on that
        /// thread would fail.
        /// </summary>
        protected static void OnOwnThread(Action action)
        {
            // An exception thrown on the worker thread would not reach the caller, so the lambda
            // stores it here for the caller to rethrow.
            Exception error = null;
            var thread = new System.Threading.Thread(() => { try { action(); } catch (Exception e) { error = e; } });
            // Join waits for the worker to finish, so the error it wrote can be read safely
            // afterwards.
            thread.Start();
            thread.Join();
            // Wrapping keeps the worker's exception and its stack as InnerException.
            if (error != null) throw new InvalidOperationException("service start/stop failed", error);
        }

        /// <summary>
        /// Stores a user with the password Secret#123 by the UI's add-user job, as an administrator adds a user.
        /// </summary>
        protected static void AddUser(string name)
        {
            // The name and email are placed into the XML without escaping, so callers pass only
            // letters and digits. The password and repassword parameters carry the same value.
            RequestProcessor.ProcessAddUser2Request(new XmlAnalyzer("<ULM><MESSAGE type=\"GET_ADD_PAGE_INFORMATION_REQUEST\" timezone=\"UTC\"/><PARAMETERS>" +
                $"<PARAM name=\"user_name\">{name}</PARAM><PARAM name=\"first_name\">Ann</PARAM><PARAM name=\"last_name\">Lee</PARAM>" +
                $"<PARAM name=\"email\">{name}@example.test</PARAM><PARAM name=\"enabled\">true</PARAM>" +
                "<PARAM name=\"password\">Secret#123</PARAM><PARAM name=\"repassword\">Secret#123</PARAM></PARAMETERS></ULM>", "none", null), null, false);
        }

        /// <summary>The analyzer UIService.AnalyzeRequest builds (no Windows identity), with AdminAPI's message type.</summary>
        protected static SoapAnalyzer Analyzer(BaseRequest request, MessageTypes type)
        {
            // This changes the caller's request object, and it must happen before the analyzer is
            // built from that request.
            request.MessageType = type;
            return new SoapAnalyzer(request, AuthenticationDto.NullObject);
        }

        /// <summary>POSTs a request to a web-HTTP service operation (bare XML body, as WebHttpBehavior expects).</summary>
        protected static TResponse PostWeb<TRequest, TResponse>(string url, TRequest request)
        {
            // DataContractSerializer writes the object as the root element with no operation
            // wrapper, which is the bare body form.
            var body = new MemoryStream();
            new DataContractSerializer(typeof(TRequest)).WriteObject(body, request);
            using (var client = new WebClient())
            {
                // Without an XML content type, the web-HTTP endpoint would not read the body with
                // the XML formatter.
                client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                // UploadData POSTs by default. A reply with an error status throws WebException,
                // so a test only reaches its asserts when the service answers with a success
                // status.
                var reply = client.UploadData(url, body.ToArray());
                // The reply's root must be the TResponse contract, or ReadObject throws.
                return (TResponse)new DataContractSerializer(typeof(TResponse)).ReadObject(new MemoryStream(reply));
            }
        }
    }

    /// <summary>Admin WCF (UIService hosting AdminAPI) on api_service_port.</summary>
    [Collection("server")]
    public class AdminApiTests : WcfJobTest
    {
        public AdminApiTests(ServerDb db) : base(db) { }

        [Fact]
        public void AdminService_OnTheApiPort_AnswersThatTheServerIsNotLicensed()
        {
            // Start opens the admin endpoint on the api port. It runs through OnOwnThread so the
            // test thread stays usable for database work.
            var service = new UIService();
            OnOwnThread(service.Start);
            try
            {
                // Each operation name is appended to this root with its trailing slash.
                string root = $"http://localhost:{Db.ApiPort}/AdminAPI/";
                // The credentials are never checked, because the gate answers before
                // authentication.
                var login = PostWeb<UserAuthenticationRequest, UserAuthenticationResponse>(root + "PerformUserAuthentication",
                    new UserAuthenticationRequest { UserName = "admin", Password = "x" });
                var overview = PostWeb<BaseRequest, BravaTiaLicenseOverviewResponse>(root + "GetBravaTiaLicenseOverview", new BaseRequest());
                var licence = PostWeb<BaseRequest, BravaTiaLicenseFileResponse>(root + "GetBravaTiaLicense", new BaseRequest());
                // Three license operations with empty requests, so every kind of admin call is
                // covered by the loop below.
                var upgrade = PostWeb<BaseRequest, BaseResponse>(root + "UpgradeLicenseFile", new BaseRequest());

                // The gate answers every admin call of an unlicensed server with the same error, naming the licence
                // type it found.
                foreach (var error in new[] { login.Error, overview.Error, licence.Error, upgrade.Error })
                {
                    Assert.NotNull(error);
                    Assert.Equal((int)MessageErrorCodes.ERR_UI_NOT_LICENSED, error.Code);
                    // Single also asserts that the error carries exactly one LICENSE_TYPE
                    // parameter.
                    Assert.Equal("None", error.Parameters.Single(p => p.Key == "LICENSE_TYPE").Value);
                }
                // The refused login must not have opened a session.
                Assert.Null(login.SessionID);
            }
            finally
            {
                // Stopping in finally frees the port even when an assertion above fails.
                OnOwnThread(service.Stop);
            }
        }

        [Fact]
        public void Login_BehindTheGate_OpensASessionForTheRightPasswordOnly()
        {
            // Six hex characters of a GUID keep the name unique and safe to place inside the
            // add-user XML.
            string name = "wcf" + Guid.NewGuid().ToString("N").Substring(0, 6);
            AddUser(name);

            var ok = RequestProcessor.ProcessUserAuthentication(Analyzer(new UserAuthenticationRequest { UserName = name, Password = "Secret#123" },
                MessageTypes.USER_AUTHENTICATION_REQUEST), "127.0.0.1");
            var wrong = RequestProcessor.ProcessUserAuthentication(Analyzer(new UserAuthenticationRequest { UserName = name, Password = "nope" },
                MessageTypes.USER_AUTHENTICATION_REQUEST), "127.0.0.1");

            // IsType fails unless the result is exactly UserAuthenticationResponse, and returns it
            // already cast.
            var session = Assert.IsType<UserAuthenticationResponse>(ok);
            Assert.Null(session.Error);
            // A successful login registers its session in the customer's LoginSessions under the
            // returned SessionID.
            Assert.NotNull(CustomerMapper.Map["none"].LoginSessions.GetById(session.SessionID));
            // The wrong password still gets a BaseResponse, now carrying an error.
            Assert.NotNull(((BaseResponse)wrong).Error);
        }

        [Fact]
        public void InitialPasswordChange_NeedsTheCurrentPassword()
        {
            string name = "ini" + Guid.NewGuid().ToString("N").Substring(0, 6);
            AddUser(name);
            // A local function builds a fresh request on each call, so the attempts share no
            // state.
            object Change(string oldPassword)
            {
                var request = new ChangePasswordRequest { UserName = name, OldPassword = oldPassword, NewPassword = "Changed#456", IsInitial = true };
                // The request carries an empty SessionRefresh rather than a real session.
                request.BaseInfo.SessionData = new SessionRefresh();
                return RequestProcessor.ProcessChangePassword(Analyzer(request, MessageTypes.CHANGE_PASSWORD_REQUEST), "127.0.0.1");
            }

            // The mistyped attempt must come first: it leaves Secret#123 stored for the correct
            // attempt on the next line.
            Assert.Equal((int)MessageErrorCodes.FAILED_TO_CHANGE_PASSWORD, ((BaseResponse)Change("Mistyped#1")).Error.Code);
            Assert.Null(((BaseResponse)Change("Secret#123")).Error);
            // Logging in with the new password proves that the change was stored.
            Assert.Null(((BaseResponse)RequestProcessor.ProcessUserAuthentication(Analyzer(new UserAuthenticationRequest { UserName = name, Password = "Changed#456" },
                MessageTypes.USER_AUTHENTICATION_REQUEST), "127.0.0.1")).Error);
        }

        [Fact]
        public void LicenseServers_ListShowsTheEnabledStoredServer_DenyListHidesIt()
        {
            string description = "lm-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // Flags are chars, '1' or '0'. Enabled is '1' so the server qualifies for the list.
            var server = new LicenseServer { Description = description, LmType = "FlexLM", Enabled = '1', SampleRate = 60, TimeZone = "UTC", IsTriad = '0', HasLicenseFile = '0' };
            // Setting the back-reference ties the host row to its server when it is stored.
            server.LMHosts = new List<LMHost> { new LMHost { Hostname = "lmhost1", Port = 27000, LicServer = server } };
            using (var session = SessionProducer.Instance.OpenSession("none"))
            using (var tx = session.BeginTransaction())
            {
                // The server is committed in its own session, so the processor's separate session
                // can see it. server.ID is read after the commit.
                new LicenseServerRepository("none").Add(server, session);
                tx.Commit();
            }

            // Without a deny list, the enabled server must appear.
            var list = Assert.IsType<LicenseServersListResponse>(RequestProcessor.GetLicenseServersList(
                Analyzer(new BaseRequest(), MessageTypes.GET_LICENSE_SERVERS_LIST_REQUEST), null));
            // A deny list holding the new server's ID must hide it from the same request.
            var denied = Assert.IsType<LicenseServersListResponse>(RequestProcessor.GetLicenseServersList(
                Analyzer(new BaseRequest(), MessageTypes.GET_LICENSE_SERVERS_LIST_REQUEST), new List<int> { server.ID }));

            // The list reports the stored Description as Name.
            Assert.Contains(list.LicenseServersList, s => s.ID == server.ID && s.Name == description);
            Assert.DoesNotContain(denied.LicenseServersList, s => s.ID == server.ID);
        }

        [Fact]
        public void TotalUsageTimeReport_FullVersionAnswers_LiveMonitoringVersionIsRefused()
        {
            // A local function builds a fresh request for each call, covering the last seven days
            // up to now.
            UserUsageRequest Request() => new UserUsageRequest
            {
                StartTime = new BravaTia.Shared.VO.SlimDateTime(DateTime.UtcNow.AddDays(-7), null),
                EndTime = new BravaTia.Shared.VO.SlimDateTime(DateTime.UtcNow, null),
            };

            // AdminAPI hands the report the live-monitoring flag ServiceBase reads from the licence (unlicensed: not live monitoring).
            var report = RequestProcessor.ProcessTotalLicenseUsageDurationRequest(
                Analyzer(Request(), MessageTypes.USER_USAGE_TOTAL_USAGE_TIME_REQUEST), ServiceBase.IsLiveMonitoringVersion, null);
            // This forces the live-monitoring flag to true to reach the refusal branch.
            var liveMonitoring = RequestProcessor.ProcessTotalLicenseUsageDurationRequest(
                Analyzer(Request(), MessageTypes.USER_USAGE_TOTAL_USAGE_TIME_REQUEST), true, null);

            // Checking the message first makes a failure show the error text; Error?.Message is
            // null when there is no error.
            Assert.Null(((BaseResponse)report).Error?.Message);
            var usage = Assert.IsType<LicensesTotalUsageTimeResponse>(report);
            Assert.Null(usage.Error);
            // Nothing was used in the window, so the total is 0.
            Assert.Equal(0, usage.UsageTime);
            Assert.Equal((int)MessageErrorCodes.DISPLAY_FEATURE_ONLY_ON_FULL_VERSION, ((BaseResponse)liveMonitoring).Error.Code);
        }

        [Fact]
        public void AlertRules_AddListDelete_UpdateWithoutAlertsLicenceIsNotSaved()
        {
            string name = "rule-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The ID stays unset here; the add assigns it.
            var rule = new BravaTia.Server.Services.DataContracts.AlertRule { Name = name, Enabled = '1', Severity = AlertSeverity.Warning, Frequency = "0", CustomFrequency = '0' };

            // A stored rule gets a positive ID.
            var added = RequestProcessor.ProcessAddAlertRule(Analyzer(new AlertRuleRequest { Rule = rule }, MessageTypes.ALERT_RULE_ADD_REQUEST));
            Assert.Null(added.Error);
            Assert.True(added.ID > 0);

            // The same rule is sent again, so its name already exists.
            var duplicate = RequestProcessor.ProcessAddAlertRule(Analyzer(new AlertRuleRequest { Rule = rule }, MessageTypes.ALERT_RULE_ADD_REQUEST));
            Assert.Contains("already exists", duplicate.Error.Message);

            // The ID is copied back so the later delete names the stored row.
            rule.ID = added.ID;
            var listed = RequestProcessor.ProcessGetAlertsRules(Analyzer(new BaseRequest(), MessageTypes.ALERT_RULES_GET_REQUEST));
            Assert.Contains(listed.Rules, r => r.ID == added.ID && r.Name == name);

            // Not licensed for alerts: the update is checked against the stored conditions and never saved.
            var renamed = new BravaTia.Server.Services.DataContracts.AlertRule { ID = added.ID, Name = name + "-x", Enabled = '1', Severity = AlertSeverity.Warning, Frequency = "0", CustomFrequency = '0' };
            // The reply is not checked; the outcome is read from the database instead.
            RequestProcessor.ProcessUpdateAlertRule(Analyzer(new AlertRuleRequest { Rule = renamed }, MessageTypes.ALERT_RULE_UDPATE_REQUEST));
            // The stored name is still the original, not the "-x" rename.
            Assert.Equal(name, Db.Scalar("SELECT NAME FROM jalderen_alerts_rules WHERE ID=@id", ("@id", added.ID)));

            // The delete uses the rule that now carries the stored ID.
            var deleted = RequestProcessor.ProcessDeleteAlertRule(Analyzer(new AlertRuleRequest { Rule = rule }, MessageTypes.ALERT_RULE_DELETE_REQUEST));
            Assert.Null(deleted.Error);
            var after = RequestProcessor.ProcessGetAlertsRules(Analyzer(new BaseRequest(), MessageTypes.ALERT_RULES_GET_REQUEST));
            // Rules may be null when no rules remain, so an empty list stands in for it.
            Assert.DoesNotContain(after.Rules ?? new List<BravaTia.Server.Services.DataContracts.AlertRule>(), r => r.ID == added.ID);
        }

        [Fact]
        public void LogsUploader_StartKeepAliveEnd_ForAPortNoLicenceServerServes_StatusUnknown()
        {
            // Unlicensed, the licensing product is the default one (License Usage Monitoring), so the uploader's own
            // check lets it through; no LM handler serves the port, so the start has no answer from it.
            Assert.True(BravaTiaLicensingManager.Instance("none").IsLicenseUsageMonitoringLicensed);

            // Port 27999 on an unknown host; the same host and port are used for the start,
            // keep-alive and end calls.
            var start = RequestProcessor.ProcessStartLogsUploading(Analyzer(new LogsUploadingStartRequest { SendingHost = "nohost", SendingPort = 27999, SendingTimeUTC = DateTime.UtcNow },
                MessageTypes.LOGS_UPLOADING_START_REQUEST));
            var keepAlive = RequestProcessor.ProcessLogsUploaderKeepAlive(Analyzer(new LogsUploadingKeepAliveRequest { SendingHost = "nohost", SendingPort = 27999, SendingTimeUTC = DateTime.UtcNow },
                MessageTypes.LOGS_UPLOADER_KEEP_ALIVE_REQUEST));
            var end = RequestProcessor.ProcessEndLogsUploading(Analyzer(new LogsUploadingEndRequest { SendingHost = "nohost", SendingPort = 27999, SendingTimeUTC = DateTime.UtcNow },
                MessageTypes.LOGS_UPLOADING_END_REQUEST));

            // Only the start reply carries a completion status. It is Unknown because no handler
            // answered.
            Assert.Equal(PortDataCompletionStatus.Unknown, start.Status);
            // All three calls succeed without an error even though nothing serves the port.
            Assert.All(new BaseResponse[] { start, keepAlive, end }, r => Assert.Null(r.Error));
        }

        [Fact]
        public void ProductLicence_FileAndOverview_ReportNoLicence()
        {
            // Both license reads pass straight to the processor, bypassing the gate.
            var overview = RequestProcessor.ProcessGetBravaTiaLicenseOverview(Analyzer(new BaseRequest(), MessageTypes.BRAVATIA_LICENSE_GET_OVERVIEW_REQUEST));
            var file = RequestProcessor.GetBravaTiaLicenseFile(Analyzer(new BaseRequest(), MessageTypes.BRAVATIA_LICENSE_FILE_GET_REQUEST));

            Assert.Equal(BravaTia.LicenseManager.MitaRex.Enums.BravaTiaLicenseTypes.None, overview.BravaTiaLicenseType);
            // Null and empty are both accepted as "no features".
            Assert.True(overview.EffectiveFeatures == null || overview.EffectiveFeatures.Count == 0);
            Assert.False(BravaTiaLicensingManager.Instance("none").IsLicensed);
            // The file reply holds no license file content.
            Assert.True(file.LicenseFilesContent == null || file.LicenseFilesContent.Count == 0);
        }
    }

    /// <summary>
    /// Router WCF (RouterService hosting RouterAPI, SOAP) on router_service_port: no gate of its own, so a router's
    /// calls reach RouterRequestProcessor. The router and its group are stored with the repositories the admin
    /// router job uses after its licence check.
    /// </summary>
    [Collection("server")]
    public class RouterApiTests : WcfJobTest
    {
        public RouterApiTests(ServerDb db) : base(db) { }

        /// <summary>
        /// A BasicHttpBinding plain SOAP client on the router port. The factory is handed back so
        /// the caller can close it after its calls.
        /// </summary>
        private IRouterAPI Client(out ChannelFactory<IRouterAPI> factory)
        {
            factory = new ChannelFactory<IRouterAPI>(new BasicHttpBinding(), new EndpointAddress($"http://localhost:{Db.RouterPort}/RouterAPI"));
            return factory.CreateChannel();
        }

        /// <summary>
        /// The handshake identifies the router by this hostname, so it must match the stored
        /// Hostname.
        /// </summary>
        private static RouterDetails Details(string host) => new RouterDetails { Hostname = host, IP = "127.0.0.1", Version = "1.0" };

        [Fact]
        public void Router_HandshakeKeepAliveStatusAndActivityLog()
        {
            string host = "rt-" + Guid.NewGuid().ToString("N").Substring(0, 6);
            // The targets string holds host:port pairs separated by ';'.
            int routerId = StoreRouter(host, "10.0.0.1:27000;10.0.0.2:27001");

            var service = new RouterService();
            OnOwnThread(service.Start);
            try
            {
                var router = Client(out var factory);

                // The handshake is for customer "none" and reports the stored hostname.
                var handshake = router.RouterHandshake(new RouterHandshakeMessage { CustomerName = "none", RouterDetails = Details(host) });
                // The returned RouterId carries both the router's ID and its group's ID; the group
                // ID is used further down.
                Assert.Equal(routerId, handshake.RouterId.RouterId);
                var instruction = Assert.Single(handshake.RoutingMap.RouteInstructions);
                // Targets come back split and in the stored order.
                Assert.Equal(new[] { "10.0.0.1:27000", "10.0.0.2:27001" }, instruction.TargetHosts.Select(t => t.Host + ":" + t.Port));

                // The map was stamped as sent at the handshake: the keep-alive carries none.
                var keepAlive = router.RouterKeepAlive(new RouterKeepAliveMessage { CustomerName = "none", RouterId = handshake.RouterId });
                // The config is sent on every keep-alive. The map is sent only when the group
                // changed after it was last sent.
                Assert.NotNull(keepAlive.RouterConfig);
                Assert.Null(keepAlive.RoutingMap);

                // Reports the map as applied, which should set the applied time checked below.
                router.RouterRoutingMapStatus(new RoutingMapStatusMessage { CustomerName = "none", RouterId = handshake.RouterId, IsAppliedSucceeded = true, DateAppliedUtc = DateTime.UtcNow });
                // One user-details log and one general log; only the first should be stored.
                router.RouterReportActivityLog(new RouterActivityLogMessage
                {
                    CustomerName = "none", RouterId = handshake.RouterId,
                    ActivityLogs = new List<RouterActivityLog>
                    {
                        new RouterActivityLog { LogType = BravaTia.Shared.Public.Enums.RouterActivityLogType.UserDetails, UserName = host + "-user", WorkStation = host + "-ws", UserIP = "10.1.1.1", DestinationHost = "10.0.0.2", DestinationPort = "27001", TimeStamp = DateTime.UtcNow },
                        new RouterActivityLog { LogType = BravaTia.Shared.Public.Enums.RouterActivityLogType.General, UserName = host + "-other", WorkStation = host + "-ws2", UserIP = "10.1.1.2", TimeStamp = DateTime.UtcNow },
                    }
                });

                // Status and activity log: the applied time, the user-details log (with its target host and port) and its user and computer are stored.
                Assert.NotNull(Db.Scalar("SELECT INST_LAST_APPLIED_UTC FROM jalderen_router_status WHERE ROUTER_ID=@r", ("@r", routerId)) as DateTime?);
                // One row for the router proves that the general log was not stored.
                Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM jalderen_router_activity_logs WHERE ROUTER_ID=@r", ("@r", routerId))));
                Assert.Equal("10.0.0.2:27001", Db.Scalar("SELECT CONCAT(TARGET_IP, ':', TARGET_PORT) FROM jalderen_router_activity_logs WHERE ROUTER_ID=@r", ("@r", routerId)));
                // The user-details log creates a computer record and a user record.
                Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM jalderen_computers WHERE HOSTNAME=@h", ("@h", host + "-ws"))));
                Assert.Equal(1L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM jalderen_users WHERE USER_NAME=@u", ("@u", host + "-user"))));
                // The general log's user is not recorded.
                Assert.Equal(0L, Convert.ToInt64(Db.Scalar("SELECT COUNT(*) FROM jalderen_users WHERE USER_NAME=@u", ("@u", host + "-other"))));

                // The group's configuration changes after the map was sent: the next keep-alive carries the map again.
                using (var session = SessionProducer.Instance.OpenSession("none"))
                using (var tx = session.BeginTransaction())
                {
                    // The update time is moved a minute ahead, which is later than the moment the
                    // map was stamped as sent.
                    var group = session.Get<BravaTia.Server.DAL.Domain.Router.RouterGroup>(handshake.RouterId.GroupId);
                    group.LastConfigurationUpdatedUTC = DateTime.UtcNow.AddMinutes(1);
                    new RouterGroupsRepository("none").Update(session, group);
                    tx.Commit();
                }
                var afterChange = router.RouterKeepAlive(new RouterKeepAliveMessage { CustomerName = "none", RouterId = handshake.RouterId });
                // The factory is closed before the asserts, so a failure does not leave the
                // channel open.
                factory.Close();
                // The changed group makes the keep-alive send the map again.
                Assert.Single(afterChange.RoutingMap.RouteInstructions);
            }
            finally
            {
                OnOwnThread(service.Stop);
            }
        }

        [Fact]
        public void Router_UnknownRouter_GetsNoIdentityConfigOrMap()
        {
            var service = new RouterService();
            OnOwnThread(service.Start);
            try
            {
                var router = Client(out var factory);
                // The GUID-suffixed hostname was never stored, so no router matches.
                var handshake = router.RouterHandshake(new RouterHandshakeMessage { CustomerName = "none", RouterDetails = Details("nobody-" + Guid.NewGuid().ToString("N").Substring(0, 6)) });
                factory.Close();

                Assert.Null(handshake.RouterId);
                Assert.Null(handshake.RouterConfig);
                // An unknown router gets no ID, no config and no map, and no fault is raised.
                Assert.Null(handshake.RoutingMap);
            }
            finally
            {
                OnOwnThread(service.Stop);
            }
        }

        /// <summary>A router group with one enabled router and one enabled, licensed route instruction.</summary>
        private int StoreRouter(string host, string targets)
        {
            // The update time is a minute in the past, so the handshake's send stamp is later and
            // the first keep-alive carries no map.
            var group = new BravaTia.Server.DAL.Domain.Router.RouterGroup { Name = host + "-group", LastConfigurationUpdatedUTC = DateTime.UtcNow.AddMinutes(-1) };
            // Each object references its parent group, and the group lists its routers and
            // instructions.
            var router = new BravaTia.Server.DAL.Domain.Router.Router { Hostname = host, IP = "127.0.0.1", Enabled = '1', ParentGroup = group, ActivityLogInterval = 60, KeepAliveInterval = 60, StatisticsInterval = 60 };
            group.Routers = new List<BravaTia.Server.DAL.Domain.Router.Router> { router };
            group.Instructions = new List<BravaTia.Server.DAL.Domain.Router.RouteInstruction>
            {
                new BravaTia.Server.DAL.Domain.Router.RouteInstruction
                {
                    // A single allowing instruction on listener port 27000 that covers every IPv4
                    // client address.
                    ParentGroup = group, IsEnabled = '1', IsLicensed = '1', IsDeny = '0', ListenerPort = "27000", TargetHosts = targets,
                    ClientIPStart = "0.0.0.0", ClientIPEnd = "255.255.255.255",
                }
            };
            using (var session = SessionProducer.Instance.OpenSession("none"))
            using (var tx = session.BeginTransaction())
            {
                // Only the group is handed to the repository. The router and instruction are
                // expected to be stored with it, and the router's ID is read after the commit.
                new RouterGroupsRepository("none").Add(session, group);
                tx.Commit();
            }
            return router.ID;
        }
    }

    /// <summary>Subscription WCF (SubscriptionService hosting SubscriptionAPI) on the api port.</summary>
    [Collection("server")]
    public class SubscriptionApiTests : WcfJobTest
    {
        public SubscriptionApiTests(ServerDb db) : base(db) { }

        [Fact]
        public void SubscriptionLicenseChanged_PassesTheGate_NoneCustomerIsRefused()
        {
            // The subscription host listens on the same api port as the admin host.
            var service = new SubscriptionService();
            OnOwnThread(service.Start);
            try
            {
                string root = $"http://localhost:{Db.ApiPort}/SubscriptionAPI/";
                // SubscriptionLicenseChanged is one of the gate's exceptions; outside SaaS mode every request is for
                // customer "none", which has no subscription to change.
                var changed = PostWeb<BaseRequest, BaseResponse>(root + "SubscriptionLicenseChanged", new BaseRequest());
                // This operation is not one of the gate's exceptions, so the gate refuses it.
                var utilization = PostWeb<BaseRequest, SubscriptionUtilizationResponse>(root + "GetSubscriptionUtilization", new BaseRequest());

                // The request got past the gate and failed inside the operation, for lack of a
                // customer ID.
                Assert.Equal((int)MessageErrorCodes.OperationFailed, changed.Error.Code);
                Assert.Equal("The CustomerId is required", changed.Error.Message);
                Assert.Equal((int)MessageErrorCodes.ERR_UI_NOT_LICENSED, utilization.Error.Code);
            }
            finally
            {
                OnOwnThread(service.Stop);
            }
        }

        [Fact]
        public void SubscriptionUtilization_BehindTheGate_UnlicensedCustomerIsAnErrorNotARow()
        {
            // The direct call skips the gate that refused the same operation over HTTP above.
            var response = RequestProcessor.ProcessGetSubscriptionUtilization(Analyzer(new BaseRequest(), MessageTypes.SUBSCRIPTION_GET_UTILIZATION));

            // Outside SaaS mode there are no customers: an empty list and no error.
            Assert.Empty(response.Utilizations);
            // An empty result is not treated as an error.
            Assert.Null(response.Error);
        }
    }
}
