/*
 * Runs the server's per-customer background jobs one cycle at a time against the shared test
 * database and checks their effect on its tables. Each test seeds rows through the helpers at the
 * bottom: servers through the server's own repository inside a session transaction, and licences,
 * users and sessions by plain SQL. It then calls the job's private DoWork by reflection, or its
 * Start method when the scheduling itself is under test, and reads the outcome back through
 * ServerDb queries. Most seeded rows are never deleted, so each test tells its own rows apart by
 * random names and returned IDs, not by table counts.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Cleanup;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace ServerListeners.Tests
{
    /// <summary>
    /// The per-customer timers CustomerMapper.StartCustomerTimers starts (clean-up, statistics, session shut-down,
    /// denials classifier), each built with its real constructor and run once (the method its timer calls) on rows of
    /// the tables the licence sampling writes; the effect is read back from the DB.
    /// </summary>
    [Collection("server")]
    public sealed class TimersTests
    {
        /// <summary>
        /// The customer key that every job and repository here is built with; it is also the key
        /// into CustomerMapper.Map.
        /// </summary>
        const string Cust = "none";
        readonly ServerDb _db;

        public TimersTests(ServerDb db) { _db = db; }

        // ---------------- session shut-down (ApplicationsCloser) ----------------

        [Fact]
        public void NightlyShutdown_RequestsTheEndOfEveryOpenSession()
        {
            // Two open sessions (end null) and one closed session; only sessions with no end time
            // should get a shut-down request.
            int user = AddUser();
            DateTime now = Now();
            int open1 = AddSession(null, user, "ws-open1", now.AddMinutes(-30), null);
            int open2 = AddSession(null, user, "ws-open2", now.AddHours(-5), null);
            int closed = AddSession(null, user, "ws-closed", now.AddHours(-2), now.AddHours(-1));

            // DoWork is the private method the timer calls; calling it directly runs exactly one
            // cycle with no wait.
            Invoke(new ApplicationsCloser(Cust), "DoWork");

            Assert.Equal(1L, ShutdownRequests(open1));
            Assert.Equal(1L, ShutdownRequests(open2));
            Assert.Equal(0L, ShutdownRequests(closed));
            // The request time must fall between a minute before the whole-second start and a
            // minute after the current time.
            var requested = (DateTime)_db.Scalar("SELECT REQUEST_DATE_UTC FROM jalderen_shutdown_requests WHERE LICENSE_IN_USE_ID=@id", ("@id", open1));
            Assert.InRange(requested, now.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        /// <summary>
        /// Start schedules the shut-down at shutdown_all_time (local time) only when run_shutdown_all is on; the timer then
        /// fires by itself.
        /// </summary>
        [Theory]
        [InlineData("True", 1L)]
        [InlineData("False", 0L)]
        public void NightlyShutdown_RunsAtTheConfiguredTime_OnlyWhenSwitchedOn(string runShutdownAll, long expectedRequests)
        {
            int session = AddSession(null, AddUser(), "ws-timed", Now().AddMinutes(-10), null);
            // The customer's live config object; the values set here are read when the closer
            // starts, and the switch is set back to False in finally.
            var config = CustomerMapper.Map[Cust].Config;
            config.SetValue("run_shutdown_all", runShutdownAll);
            // Local time two seconds ahead as HH:mm:ss, for example 14:00:01 at 13:59:59.
            config.SetValue("shutdown_all_time", DateTime.Now.AddSeconds(2).ToString("HH:mm:ss"));
            var closer = new ApplicationsCloser(Cust);
            try
            {
                closer.Start();
                // Five seconds covers the two-second delay plus the run itself; with the switch
                // off, the same wait must still leave the count at 0.
                Thread.Sleep(5000);
                Assert.Equal(expectedRequests, ShutdownRequests(session));
            }
            finally
            {
                // Stopped before the switch is reset, so the timer cannot fire again after the
                // test.
                closer.Stop();
                config.SetValue("run_shutdown_all", "False");
            }
        }

        // ---------------- statistics (GeneralStatisticsCollector) ----------------

        /// <summary>
        /// The hour before now gets one row: distinct users, licence-days available and used, and their ratio. A row
        /// already there for that hour is kept as it is.
        /// </summary>
        [Fact]
        public void HourlyStatistics_AreComputedForThePreviousHour_Once()
        {
            DateTime utc = DateTime.UtcNow;
            // Start of the previous full UTC hour: at 14:37 UTC this gives 13:00.
            DateTime hour = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0).AddHours(-1);
            // Clears a row left by an earlier run for this hour, because the collector keeps a row
            // that already exists.
            _db.Exec("DELETE FROM jalderen_general_hour_statistics WHERE START_HOUR_UTC=@h", ("@h", hour));
            int server = AddServer("stats", related: false);
            int license = AddLicense(server, "stats_feature", quantity: 4, showInStatistics: true);
            // Four licences, valid from two days earlier with no end, so they cover the whole
            // hour.
            _db.Exec("INSERT INTO jalderen_license_quantities (QUANTITY, DATE_FROM_UTC, DATE_TO_UTC, LICENSE_ID) VALUES (4, @f, NULL, @l)",
                ("@f", hour.AddDays(-2)), ("@l", license));
            int user = AddUser();
            // One licence held over the whole hour, a second one for its first half.
            AddSession(license, user, "ws-stats", hour.AddHours(-1), hour.AddHours(2));
            // Half the hour, 0.5 licence-hours; it belongs to the same user, so the user count
            // stays 1.
            AddSession(license, user, "ws-stats", hour, hour.AddMinutes(30));

            var collector = new GeneralStatisticsCollector(Cust);
            Invoke(collector, "DoWork");

            var row = HourRow(hour);
            Assert.Equal(1, Convert.ToInt32(row[0]));                       // users
            // Potential days = 4 licences × 1 hour = 4/24; used days = (1 + 0.5)/24 = 1.5/24;
            // utilisation = 1.5/4 = 37.5 %.
            Assert.Equal(4.0 / 24, Convert.ToDouble(row[1]), 4);             // potential licence-days
            Assert.Equal(1.5 / 24, Convert.ToDouble(row[2]), 4);             // used licence-days
            Assert.Equal(37.5, Convert.ToDouble(row[3]), 2);                 // utilisation %

            // A later run for the same hour leaves the row alone.
            AddSession(license, AddUser(), "ws-stats2", hour, hour.AddMinutes(10));
            Invoke(collector, "DoWork");
            Assert.Equal(1L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_general_hour_statistics WHERE START_HOUR_UTC=@h", ("@h", hour))));
            Assert.Equal(1, Convert.ToInt32(HourRow(hour)[0]));

            // An unlimited feature (quantity -99) on an enabled server: times are not computed (-99).
            _db.Exec("DELETE FROM jalderen_general_hour_statistics WHERE START_HOUR_UTC=@h", ("@h", hour));
            // A quantity of -99 marks this licence as unlimited.
            int unlimited = AddLicense(server, "stats_unlimited", quantity: -99, showInStatistics: true);
            try
            {
                Invoke(collector, "DoWork");
                row = HourRow(hour);
                // Two users now, because the row was deleted and recomputed with the second user's
                // session from above.
                Assert.Equal(2, Convert.ToInt32(row[0]));
                Assert.Equal(-99.0, Convert.ToDouble(row[1]));
                Assert.Equal(-99.0, Convert.ToDouble(row[2]));
                Assert.Equal(0.0, Convert.ToDouble(row[3]));
            }
            finally
            {
                // Deleted so that the unlimited licence does not affect later statistics runs
                // against this database.
                _db.Exec("DELETE FROM jalderen_license_inventory WHERE ID=@id", ("@id", unlimited));
            }
        }

        // ---------------- denials classifier (DenialsClassifier) ----------------

        [Fact]
        public void DenialsClassifier_MarksADenialFollowedByUsageOnARelatedServer_AsServerJump()
        {
            // Usage on the related server B, 10 seconds after the denial on A: inside the
            // tolerance window.
            var c = new JumpCase(this, usageOnOtherServer: true, secondsAfterDenial: 10);

            RunClassifier();

            Assert.Equal((int)DenialStatus.ServerJumpFalse, c.DenialStatus);
            // The pending row is consumed once the denial is classified.
            Assert.Equal(0L, c.PendingLeft);
        }

        /// <summary>
        /// Usage counts only when it starts within denial_usage_tolerance_interval (60 s) after the denial and on
        /// another host/port than the denying server's.
        /// </summary>
        [Theory]
        [InlineData(true, 120)]   // too late
        [InlineData(true, -10)]   // before the denial
        [InlineData(false, 10)]   // on the denying server itself
        public void DenialsClassifier_LeavesTheDenialTrue_WithoutAMatchingUsage(bool usageOnOtherServer, int secondsAfterDenial)
        {
            var c = new JumpCase(this, usageOnOtherServer, secondsAfterDenial);

            RunClassifier();

            // Each case misses one condition (time window or another server), so the stored status
            // stays unchanged.
            Assert.Equal((int)DenialStatus.TrueDenial, c.DenialStatus);
        }

        /// <summary>What the classifier's timer does: Start reads the tolerance setting; one cycle (DoWork) then runs.</summary>
        static void RunClassifier()
        {
            // Stop right after Start keeps the timer from firing a cycle of its own alongside the
            // direct DoWork call.
            var classifier = new DenialsClassifier(Cust);
            classifier.Start();
            classifier.Stop();
            Invoke(classifier, "DoWork");
        }

        /// <summary>
        /// Two related FlexLM servers with the same feature; a user denied on A at T (a denial and its pending row, as
        /// the sampling stores them) and a session of the same user and workstation at T+s, on B or on A.
        /// </summary>
        sealed class JumpCase
        {
            readonly ServerDb _db;
            readonly int _denial;
            public JumpCase(TimersTests t, bool usageOnOtherServer, int secondsAfterDenial)
            {
                _db = t._db;
                // A unique feature name, so only this case's two licences share it.
                string feature = "jump_" + Guid.NewGuid().ToString("N").Substring(0, 6);
                int a = t.AddServer("jump-a", related: true);
                int b = t.AddServer("jump-b", related: true);
                int licA = t.AddLicense(a, feature, 1, showInStatistics: false);
                int licB = t.AddLicense(b, feature, 1, showInStatistics: false);
                int user = t.AddUser();
                // Three hours back, truncated to whole seconds.
                DateTime denied = Now().AddHours(-3);
                // The insert and LAST_INSERT_ID run as one command on one connection, so the ID
                // returned is this insert's.
                _denial = Convert.ToInt32(_db.Scalar(
                    "INSERT INTO jalderen_denials (DATE_UTC, STATUS, WORKSTATION, NUM_OF_LICENSES, HOST_NAME, HOST_PORT, FEATURE_NAME, VENDOR, USER_ID, SERVER_ID) " +
                    "VALUES (@d, @s, 'ws-jump', 1, @h, 27000, @f, 'acme', @u, @a); SELECT LAST_INSERT_ID();",
                    ("@d", denied), ("@s", (int)BravaTia.Server.Enums.DenialStatus.TrueDenial), ("@h", Host(a)), ("@f", feature), ("@u", user), ("@a", a)));
                // The pending row points at the denial and repeats its time as both its own date
                // and the denial date.
                _db.Exec("INSERT INTO jalderen_pending_denials (DENIAL_ID, DATE_UTC, USER_ID, WORKSTATION, FEATURE_NAME, VENDOR, SERVER_ID, NUM_OF_LICENSES, LICENSE_MANAGER, DENIAL_DATE_UTC) " +
                         "VALUES (@id, @d, @u, 'ws-jump', @f, 'acme', @a, 1, 'FlexLM', @d)",
                    ("@id", _denial), ("@d", denied), ("@u", user), ("@f", feature), ("@a", a));
                int usedServer = usageOnOtherServer ? b : a;
                // The session uses the licence of the server where usage should appear, for the
                // same user and workstation as the denial.
                int session = t.AddSession(usageOnOtherServer ? licB : licA, user, "ws-jump", denied.AddSeconds(secondsAfterDenial), denied.AddMinutes(30));
                // AddSession cannot set the server columns, so they are set here: B's host, or A's
                // own host in the same-server case, with the denial's port.
                _db.Exec("UPDATE jalderen_used_licenses_hs SET SERVER_NAME=@h, SERVER_PORT=27000 WHERE ID=@id", ("@h", Host(usedServer)), ("@id", session));
            }

            public int DenialStatus => Convert.ToInt32(_db.Scalar("SELECT STATUS FROM jalderen_denials WHERE ID=@id", ("@id", _denial)));
            public long PendingLeft => Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_pending_denials WHERE DENIAL_ID=@id", ("@id", _denial)));
        }

        // ---------------- clean-up (CleanupManager) ----------------

        /// <summary>
        /// CleanupManager.Start resumes an unfinished history clean-up job: the sessions of its period are deleted day by
        /// day and the job is closed; a finished job is not run again.
        /// </summary>
        [Fact]
        public void Cleanup_ResumesAnOpenHistoryJob_AndDeletesItsPeriodOnly()
        {
            // A fixed period in the past, two days long.
            var from = new DateTime(2020, 3, 1, 0, 0, 0);
            var to = from.AddDays(2);
            int user = AddUser();
            // Three hours into the first day and five hours into the second day: both inside the
            // open job's period.
            int inside1 = AddSession(null, user, "ws-clean", from.AddHours(3), from.AddHours(4));
            int inside2 = AddSession(null, user, "ws-clean", from.AddDays(1).AddHours(5), from.AddDays(1).AddHours(6));
            // Three days after the period: it must survive.
            int after = AddSession(null, user, "ws-clean", to.AddDays(3), to.AddDays(3).AddHours(1));
            // Inside the finished job's range (nine to eleven days after the period); it survives
            // only if that job is not run again.
            int finishedPeriod = AddSession(null, user, "ws-clean", to.AddDays(10), to.AddDays(10).AddHours(1));
            var repo = new DataCleanupRepository(Cust);
            string name = "cleanup-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The open job: no end time and 0 of 2 records handled, so Start resumes it.
            repo.Add(new DataCleanup
            {
                CleanupType = CleanupType.History.ToString(), TotalRecords = 2, NumberOfRecordsHandled = 0, StartTime = DateTime.UtcNow,
                UserStartTime = from, UserEndTime = to, ProcessName = name, ProcessDescription = "test history clean-up",
            });
            // The finished job: it has an end time and 1 of 1 records handled.
            repo.Add(new DataCleanup
            {
                CleanupType = CleanupType.History.ToString(), TotalRecords = 1, NumberOfRecordsHandled = 1, StartTime = DateTime.UtcNow.AddDays(-1),
                EndTime = DateTime.UtcNow.AddDays(-1), UserStartTime = to.AddDays(9), UserEndTime = to.AddDays(11), ProcessName = name + "-done",
            });

            // Start runs the job without blocking this thread, so the test polls its row below.
            new CleanupManager(Cust).Start();

            var until = DateTime.UtcNow.AddSeconds(60);
            // END_TIME_UTC reads as DBNull while the job is open; checked every 250 ms for up to
            // 60 s.
            while (_db.Scalar("SELECT END_TIME_UTC FROM jalderen_data_cleanup WHERE PROCESS_NAME=@n", ("@n", name)) is DBNull)
            {
                Assert.True(DateTime.UtcNow < until, "the resumed clean-up job did not finish");
                Thread.Sleep(250);
            }
            Assert.False(SessionExists(inside1));
            Assert.False(SessionExists(inside2));
            Assert.True(SessionExists(after));
            Assert.True(SessionExists(finishedPeriod));
            // The handled count of 2 matches the two sessions deleted inside the period.
            Assert.Equal(2, Convert.ToInt32(_db.Scalar("SELECT NUM_OF_REC_HANDLED FROM jalderen_data_cleanup WHERE PROCESS_NAME=@n", ("@n", name))));
        }

        // ---------------- project assignment (ProjectSessionAssignmentHandler) ----------------

        /// <summary>
        /// A project request for a feature that no licence serves is dropped, and stays dropped after the cycle.
        /// </summary>
        [Fact]
        public void ProjectAssignment_DropsARequestNoLicenceCanServe()
        {
            int project = Convert.ToInt32(_db.Scalar("INSERT INTO jalderen_projects (NAME, IS_VALID) VALUES (@n, '1'); SELECT LAST_INSERT_ID();",
                ("@n", "timers-project-" + Guid.NewGuid().ToString("N").Substring(0, 8))));
            int user = Convert.ToInt32(_db.Scalar("INSERT INTO jalderen_users (USER_NAME, IS_VALID, SOURCE) VALUES (@n, '1', 'LicenseUsage'); SELECT LAST_INSERT_ID();",
                ("@n", "timers-project-user-" + project)));
            // The feature name matches no licence, so no licence can serve the request.
            int request = Convert.ToInt32(_db.Scalar(
                "INSERT INTO jalderen_project_to_session_request (PROJECT_ID, USER_ID, FEATURE_NAME, WORKSTATION, PROCESS_START_TIME) " +
                "VALUES (@p, @u, @f, 'ws-project', @t); SELECT LAST_INSERT_ID();",
                ("@p", project), ("@u", user), ("@f", "no-such-feature-" + project), ("@t", Now().AddMinutes(-5))));

            Invoke(new BravaTia.Server.Logic.Projects.ProjectSessionAssignmentHandler(Cust), "DoWork");

            // The request row is gone after one cycle.
            Assert.Equal(0L, Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_project_to_session_request WHERE ID=@id", ("@id", request))));
        }

        // ---------------- helpers ----------------

        static DateTime Now()
        {
            var n = DateTime.UtcNow;
            // Drops the fraction of a second, keeping only whole seconds.
            return new DateTime(n.Year, n.Month, n.Day, n.Hour, n.Minute, n.Second);
        }

        /// <summary>
        /// GetMethod returns null for a missing or public method, and the call then throws a
        /// NullReferenceException; exceptions from the method itself arrive wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static void Invoke(object timerOwner, string method) =>
            timerOwner.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timerOwner, null);

        static string Host(int serverId) => "timers-host-" + serverId;

        /// <summary>A licence server stored through the server's repository, status UP, its host named after its ID.</summary>
        int AddServer(string what, bool related)
        {
            var server = new LicenseServer
            {
                Description = "timers-" + what + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), Status = LicenseManagerStatus.UP,
                StatusDateUTC = DateTime.UtcNow, RecentSuccessfulQueryDateUTC = Now(), Enabled = '1', LmType = "FlexLM", SampleRate = 60,
                IsTriad = '0', TimeZone = "UTC", RelatedServersExist = related ? '1' : '0',
            };
            // Named "pending" first because the server's ID is known only after Add.
            var host = new LMHost { Hostname = "pending", Port = 27000, LicServer = server };
            server.LMHosts.Add(host);
            using (var session = BravaTia.Server.DAL.Repositories.SessionProducer.Instance.OpenSession(Cust))
            using (var tx = session.BeginTransaction())
            {
                new LicenseServerRepository(Cust).Add(server, session);
                // Renamed inside the same transaction; the denial and session rows rely on the
                // stored host carrying Host(ID).
                host.Hostname = Host(server.ID);
                tx.Commit();
            }
            return server.ID;
        }

        int AddLicense(int serverId, string feature, int quantity, bool showInStatistics)
        {
            // The ID is the current maximum plus one, computed in the same statement: 1 for an
            // empty table.
            _db.Exec("INSERT INTO jalderen_license_inventory (ID, VENDOR, PACKAGE_ID, LICENSE_TYPE, NAME, VERSION, LICENSE_SERVER_ID, QUANTITY, DATE_FROM_UTC, DATE_TO_UTC, SHOW_IN_STATISTICS, JALDEREN_LICENSED) " +
                     "SELECT COALESCE(MAX(ID), 0) + 1, 'acme', NULL, 'Floating', @n, '1.0', @s, @q, @f, NULL, @show, '1' FROM jalderen_license_inventory",
                ("@n", feature), ("@s", serverId), ("@q", quantity), ("@f", DateTime.UtcNow.AddDays(-3)), ("@show", showInStatistics ? "T" : "F"));
            // Looked up by name and server because the ID came from the SELECT, not from
            // LAST_INSERT_ID.
            return Convert.ToInt32(_db.Scalar("SELECT ID FROM jalderen_license_inventory WHERE NAME=@n AND LICENSE_SERVER_ID=@s", ("@n", feature), ("@s", serverId)));
        }

        int AddUser()
        {
            string name = "timers-user-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            return Convert.ToInt32(_db.Scalar("INSERT INTO jalderen_users (USER_NAME, IS_VALID, SOURCE) VALUES (@n, '1', 'LM'); SELECT LAST_INSERT_ID();", ("@n", name)));
        }

        /// <summary>
        /// The start time also fills OUTPUT_EXECUTION_DATE_UTC; a null licence or end time is sent
        /// as DBNull.
        /// </summary>
        int AddSession(int? license, int user, string workstation, DateTime start, DateTime? end) =>
            Convert.ToInt32(_db.Scalar(
                "INSERT INTO jalderen_used_licenses_hs (HOSTNAME, START_TIME_UTC, END_TIME_UTC, NUM_OF_LICENSES, LICENSE_ID, USER_ID, OUTPUT_EXECUTION_DATE_UTC) " +
                "VALUES (@w, @s, @e, 1, @l, @u, @s); SELECT LAST_INSERT_ID();",
                ("@w", workstation), ("@s", start), ("@e", (object)end ?? DBNull.Value), ("@l", (object)license ?? DBNull.Value), ("@u", user)));

        long ShutdownRequests(int session) =>
            Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_shutdown_requests WHERE LICENSE_IN_USE_ID=@id", ("@id", session)));

        bool SessionExists(int session) =>
            Convert.ToInt64(_db.Scalar("SELECT COUNT(*) FROM jalderen_used_licenses_hs WHERE ID=@id", ("@id", session))) == 1;

        object[] HourRow(DateTime hour)
        {
            using (var c = new MySql.Data.MySqlClient.MySqlConnection(_db.ConnectionString))
            using (var cmd = new MySql.Data.MySqlClient.MySqlCommand(
                "SELECT USERS_COUNT, POTENTIAL_DAYS, ACTUAL_DAYS, UTILIZATION FROM jalderen_general_hour_statistics WHERE START_HOUR_UTC=@h", c))
            {
                c.Open();
                cmd.Parameters.AddWithValue("@h", hour);
                using (var r = cmd.ExecuteReader())
                {
                    // A missing row fails the test with the hour in its message, instead of
                    // returning an empty array.
                    Assert.True(r.Read(), "no statistics row for " + hour.ToString("u"));
                    var row = new object[4];
                    r.GetValues(row);
                    return row;
                }
            }
        }
    }
}
