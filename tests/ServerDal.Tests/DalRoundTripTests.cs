/*
 * Each helper opens its own SessionProducer session and transaction for the "none" customer, saves
 * through the server's repositories and commits, so later reads see rows that are actually stored.
 * Reads go back through the repositories, through a fresh session, or through raw SQL run by
 * ServerFixture. Unique suffixes keep the rows of each test and run apart, so most tests need no
 * cleanup. Tests that change shared rows (exclusion rules, the version) restore them in finally.
 * Other tests create a throwaway database from the MySql scripts, or construct BravaTia_Services
 * to check its start-up version check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ServerUi.Tests;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Properties;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using Xunit;

namespace ServerDal.Tests
{
    /// <summary>
    /// The DAL's jobs through the server's own session factory (SessionProducer, MySql branch) on MariaDB: what the
    /// server stores (licence servers with their LM hosts, features, licences in use, denials) comes back, and the
    /// MySQL raw SQL of LicenseInUseRepository reads the stored sessions.
    /// </summary>
    [Collection("server")]
    public class DalRoundTripTests
    {
        /// <summary>
        /// The customer key for every session, repository and CustomerMapper lookup in these tests.
        /// </summary>
        const string Customer = "none";
        readonly ServerFixture _db;
        public DalRoundTripTests(ServerFixture db) { _db = db; }

        /// <summary>
        /// The result is trimmed so that a scalar printed with a trailing newline compares equal to
        /// strings such as "0".
        /// </summary>
        string Sql(string sql) => _db.Sql(sql).Trim();

        /// <summary>
        /// The prefix plus the first six hex digits of a new GUID, for example "triad-" followed by
        /// six characters, which keeps names from clashing across runs.
        /// </summary>
        static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);

        /// <summary>A FLEXlm triad stored as RequestProcessor stores a new server (LicenseServerRepository.Add in a session).</summary>
        static LicenseServer AddServer(string description, params (string host, int port)[] hosts)
        {
            // IsTriad is '1' only when more than one host is given, so the three-host test gets
            // '1' and the single-host helpers get '0'.
            var server = new LicenseServer
            {
                Description = description, LmType = "FLEXlm", TimeZone = "UTC", Enabled = '1', Status = LicenseManagerStatus.UP,
                StatusDescription = "ok", SampleRate = 60, IsTriad = hosts.Length > 1 ? '1' : '0',
            };
            // Each host points back at its server; the round-trip test checks that this back
            // reference is stored.
            foreach (var (host, port) in hosts) server.LMHosts.Add(new LMHost { Hostname = host, Port = port, LicServer = server });
            // Saving and committing in a session of their own means the read-backs go to the
            // database, not to this session's cache.
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                new LicenseServerRepository(Customer).Add(server, session);
                tx.Commit();
            }
            // The returned object has its ID filled in by the save, which callers use for lookups.
            return server;
        }

        static License AddFeature(LicenseServer server, string name, int quantity)
        {
            // A floating licence whose validity starts a day ago and has no end, so it counts as
            // current.
            var license = new License
            {
                Name = name, Vendor = "ARCGIS", Version = "10.1", Quantity = quantity, ShowInStatistics = 'T', LicenseType = LicenseTypes.Floating,
                ParentServer = server, DateFromUTC = DateTime.UtcNow.AddDays(-1), CreationSource = LicenseCreationSource.Output,
            };
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                new LicenseRepository(Customer).Add(license, true, session);
                tx.Commit();
            }
            return license;
        }

        /// <summary>A user as LMHandler adds the users of new sessions (into BravaTia_Everyone), read back by name.</summary>
        static User AddUser(string name)
        {
            // Created in the Everyone group, then read back by name so that the returned User
            // carries its database ID.
            new User(name, EntityCreationSource.LicenseUsage) { Groups = new List<Group> { GroupRepository.BravaTiaEveryoneGroup } }.Add(Customer);
            return new UserRepository(Customer).GetByUserName(name, null);
        }

        static LicenseInUseHS AddSession(License license, User user, string workstation, DateTime startUtc, int count)
        {
            // No end time is set, so the session stays open. Every session uses handle 101, and
            // the LM start time equals the start time.
            var inUse = new LicenseInUseHS
            {
                ParentLicense = license, LicenseUser = user, Workstation = workstation, StartTime = startUtc, LmStartTime = startUtc,
                NumOfLicenses = count, Handle = 101, CreationSource = HistoricSessionCreationSource.LicenseOutput,
            };
            // Each session is stored in its own transaction, like the other helpers.
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                new LicenseInUseRepository(Customer).Add(session, inUse);
                tx.Commit();
            }
            return inUse;
        }

        /// <summary>A denial as a plug-in reports it (LogAction DENIED), made into the DB denial as LMHandler makes it and stored.</summary>
        static Denial AddDenial(LicenseServer server, User user, string message, int majorError)
        {
            // A fixed action time, 14:37:05, so that the hour and month buckets can be checked
            // against known values.
            var action = new BravaTia.LicenseManager.Plugin.Common.LogAction
            {
                ActionType = "DENIED", ActionTimeUtc = new DateTime(2026, 12, 10, 14, 37, 5), FeatureName = "Viewer", FeatureVersion = "10.1",
                Vendor = "ARCGIS", UserName = user.UserName, WorkstationName = "WS-Carol", NumOfLicenses = 1,
                DenialErrorMsg = message, DenialMajorErr = majorError, DenialMinorErr = 342, DenialCategory = DenialCategory.Licensing,
            };
            // The denial uses the server's first LM host, so the server must have at least one
            // host.
            var denial = new Denial(action, user, server.LMHosts[0], server);
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                // An empty licence list. The test for exclusion rules shows that Add gives an
                // excluded denial the ID -1 instead of storing it.
                new DenialRepository(Customer).Add(session, denial, new List<License>());
                tx.Commit();
            }
            return denial;
        }

        [Fact]
        public void LicenseServer_WithItsLmHosts_IsSavedAndReadBack()
        {
            string description = Unique("triad-");
            var server = AddServer(description, ("lic1.example.test", 27000), ("lic2.example.test", 27000), ("lic3.example.test", 27000));
            // An ID above zero means the insert ran and the generated key was read back.
            Assert.True(server.ID > 0);

            var repository = new LicenseServerRepository(Customer);
            var back = repository.GetById(server.ID);
            Assert.Equal(description, back.Description);
            Assert.Equal("FLEXlm", back.LmType);
            Assert.Equal('1', back.IsTriad);
            // ServerSideSampling is never set by AddServer, so '1' comes from what the save or the
            // database fills in.
            Assert.Equal('1', back.ServerSideSampling);
            // Hosts are sorted by name before the comparison because their read-back order is not
            // fixed.
            Assert.Equal(new[] { "lic1.example.test", "lic2.example.test", "lic3.example.test" }, back.LMHosts.Select(h => h.Hostname).OrderBy(h => h));
            Assert.All(back.LMHosts, h => Assert.Equal(server.ID, h.LicServer.ID));
            // The host lookup the listeners use (port@host, any case) finds the server.
            Assert.Equal(server.ID, repository.GetByServerPort("LIC2.example.test", 27000).LicServer.ID);
            // The right host on a different port finds nothing, so the port is part of the match.
            Assert.Null(repository.GetByServerPort("lic2.example.test", 27001));
            Assert.Equal(server.ID, repository.GetByServerDescription(description).ID);
        }

        [Fact]
        public void Feature_WithLicencesInUse_IsSavedAndReadBack_AndTheMySqlReportsReadTheSessions()
        {
            var server = AddServer(Unique("flex-"), (Unique("host") + ".example.test", 27000));
            string feature = Unique("ARC/INFO-");
            var license = AddFeature(server, feature, 3);
            var alice = AddUser(Unique("alice"));
            var bob = AddUser(Unique("bob"));
            DateTime now = DateTime.UtcNow;
            // Alice holds 1 licence for 2 hours; bob holds 2 for 30 minutes. Both sessions are
            // still open.
            AddSession(license, alice, "WS-Alice", now.AddHours(-2), 1);
            AddSession(license, bob, "ws-bob", now.AddMinutes(-30), 2);

            // The feature and its open sessions (License.UsedLicenses: END_TIME_UTC and END_TIME_CANDIDATE null).
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            {
                var back = session.Get<License>(license.ID);
                Assert.Equal(feature, back.Name);
                Assert.Equal(3, back.Quantity);
                Assert.Equal(server.ID, back.ParentServer.ID);
                // The feature description carries the licence's feature name.
                Assert.Equal(feature, back.DescriptionObj.Feature);
                // The stored "WS-Alice" is read back as "ws-alice", so workstation names are
                // lowercased when saved.
                Assert.Equal(new[] { "ws-alice", "ws-bob" }, back.UsedLicenses.Select(u => u.Workstation).OrderBy(w => w));
                // 1 + 2 = 3 licences across the two open sessions.
                Assert.Equal(3, back.UsedLicenses.Sum(u => u.NumOfLicenses));
                // Without the groups-billing licence every session is stored in BravaTia_Everyone.
                Assert.All(back.UsedLicenses, u => Assert.Equal(GroupRepository.BravaTiaEveryoneGroup.ID, u.LicenseGroup.ID));
            }

            // One repository serves three reports. For the total: 2 h × 1 + 0.5 h × 2 = 3
            // licence-hours = 0.125 days, hence the band from 0.124 to 0.126.
            var repository = new LicenseInUseRepository(Customer);
            var request = new UserUsageRequest
            {
                StartTimeUTC = now.AddHours(-3), EndTimeUTC = now.AddMinutes(1), IncludeCurrentUsage = true,
                Features = new List<FeatureVendorServer> { new FeatureVendorServer { Feature = feature, Version = "AllVersions" } },
            };
            // The licence-activity report: raw SQL, MySQL's TIMESTAMPDIFF for the durations.
            var activity = repository.GetLicenseActivityPerPage(null, request, null);
            Assert.NotNull(activity);
            // Ordered by start time, so alice's earlier session comes first.
            Assert.Equal(new[] { alice.UserName, bob.UserName }, activity.OrderBy(a => a.StartTimeUTC).Select(a => a.UserName));
            Assert.All(activity, a => Assert.Equal(feature, a.FeatureName));
            // Alice's UsageTime is close to 2, her two hours with a single licence; the band
            // allows for time passing during the test.
            Assert.InRange(activity.Single(a => a.UserName == alice.UserName).UsageTime, 1.95, 2.1);
            // Bob's TokenUsageTime is close to 1: 0.5 h multiplied by his 2 licences.
            Assert.InRange(activity.Single(a => a.UserName == bob.UserName).TokenUsageTime, 0.95, 1.1);

            // The total usage time (days x licences, through jalderen_tmp_times and MySQL's TIMESTAMPDIFF): 2 h x 1 + 0.5 h x 2.
            Assert.InRange(repository.GetTotalUsageTime2(now.AddHours(-3), now), 0.124, 0.126);

            // The live sessions of the licence-usage report (a QueryOver projection into LicenseSession).
            var current = repository.GetCurrentSessions(now.AddHours(-3), now.AddMinutes(1),
                new List<FeatureVendorServer> { new FeatureVendorServer { Feature = feature, Version = "AllVersions" } }, null, null, null, null, null);
            // Both open sessions appear as live sessions, with lowercase workstation names.
            Assert.Equal(new[] { "ws-alice", "ws-bob" }, current.Select(c => c.Workstation).OrderBy(w => w));
            // Each session points at this server and licence and has no end time, because neither
            // was closed.
            Assert.All(current, c => { Assert.Equal(server.ID, c.ServerID); Assert.Equal(license.ID, c.LicenseID); Assert.Null(c.EndTime); });
        }

        [Fact]
        public void Denial_IsSavedAndReadBack()
        {
            var server = AddServer(Unique("flex-"), (Unique("host") + ".example.test", 27001));
            var carol = AddUser(Unique("carol"));
            var denial = AddDenial(server, carol, "Licensed number of users already reached.", -4);
            // Not -1, so no exclusion rule applied and the denial was stored.
            Assert.True(denial.DenialID > 0);

            var back = new DenialRepository(Customer).GetById(denial.DenialID);
            // The reported "WS-Carol" comes back lowercased, like the workstation names of
            // sessions.
            Assert.Equal("ws-carol", back.WorkstationName);
            Assert.Equal("Viewer", back.FeatureName);
            Assert.Equal(-4, back.DenialMajorErr);
            Assert.Equal(server.ID, back.LicenseServer.ID);
            Assert.Equal(carol.ID, back.DenialUser.ID);
            Assert.Equal("10.1", back.Version);
            // With no exclusion rule matched, the denial is classed as a true denial.
            Assert.Equal(DenialStatus.TrueDenial, back.Status);
            // The time buckets the denial reports group by, derived from the denial time.
            Assert.Equal(new DateTime(2026, 12, 10, 14, 0, 0), back.DenialHourDateUTC);
            // The hour of the day, taken from the same time.
            Assert.Equal(14, back.DenialHourInDayUTC);
            // The month bucket is the first day of the denial's month.
            Assert.Equal(new DateTime(2026, 12, 1), back.DenialMonthDateUTC.Date);
        }

        [Fact]
        public void Denial_MatchingAnExclusionRuleOfItsServer_IsNotStored()
        {
            var server = AddServer(Unique("flex-"), (Unique("host") + ".example.test", 27002));
            var other = AddServer(Unique("flex-"), (Unique("host") + ".example.test", 27003));
            var dave = AddUser(Unique("dave"));
            // The exclusion rules (message part, or major error) as the configuration stores them; the mapper reloads them.
            new ExcludeDenialRepository(Customer).UpdateRange(new List<ExcludeDenial>
            {
                new ExcludeDenial { LicenseServerID = server.ID, DenialErrorMsg = "NUMBER OF USERS" },
                new ExcludeDenial { LicenseServerID = server.ID, DenialMajorErr = -18 },
            });
            // The mapper keeps the rules in memory, so it must reload after they change in the
            // database; otherwise the new rules would have no effect.
            CustomerMapper.Map[Customer].UpdateExcludeDenialList();
            // The finally block removes the rules even when an assertion fails, so other tests'
            // denials are stored normally.
            try
            {
                // Counting by this user's ID shows which of the denials below reached the table.
                string count = "SELECT COUNT(*) FROM jalderen_denials WHERE USER_ID=" + dave.ID;
                // The message contains the rule's text (any case), or the major error is the rule's: not stored.
                Assert.Equal(-1, AddDenial(server, dave, "Licensed number of users already reached.", -4).DenialID);
                // The message matches no rule here; the major error -18 does.
                Assert.Equal(-1, AddDenial(server, dave, "License server does not support this feature.", -18).DenialID);
                // Neither excluded denial was written.
                Assert.Equal("0", Sql(count));
                // Another error on that server, or the same error on a server without rules: stored.
                Assert.True(AddDenial(server, dave, "License server does not support this feature.", -25).DenialID > 0);
                // The same message on a server without rules is stored, so the rules apply only to
                // their own server.
                Assert.True(AddDenial(other, dave, "Licensed number of users already reached.", -4).DenialID > 0);
                // Exactly the two allowed denials were stored.
                Assert.Equal("2", Sql(count));
            }
            finally
            {
                // Passing null removes the rules added above; the mapper reload that follows makes
                // the removal take effect.
                new ExcludeDenialRepository(Customer).UpdateRange(null);
                CustomerMapper.Map[Customer].UpdateExcludeDenialList();
            }
        }

        /// <summary>
        /// The customer name is unique and has no database, so no session factory exists. The call
        /// must return without an exception.
        /// </summary>
        [Fact]
        public void UpdateFeaturesPerPackage_WithoutASession_IsLoggedNotThrown()
        {
            // A customer whose database gives no session (no factory): the failure is logged, as the method's catch does.
            Assert.Null(Record.Exception(() => new FeatureDescriptionRepository(Unique("nodb")).UpdateFeaturesPerPackage(1, null, new List<int> { 2 })));
        }

        [Fact]
        public void GroupUsersAndHostsCount_OnMariaDb_ReturnTheCounts()
        {
            AddUser(Unique("erin"));
            // The group's ID is nullable; .Value is used for the SQL text and the repository
            // calls.
            int everyone = GroupRepository.BravaTiaEveryoneGroup.ID.Value;
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            {
                // The NNU allocation report adds these counts; MariaDB returns COUNT as a 64-bit number.
                var groups = new GroupRepository(Customer);
                // Both values are compared as text, the raw COUNT against the repository's result.
                Assert.Equal(Sql("SELECT COUNT(*) FROM jalderen_groups_users WHERE GROUP_ID=" + everyone), groups.GroupUsersCount(session, everyone).ToString());
                Assert.Equal(Sql("SELECT COUNT(*) FROM jalderen_groups_computers WHERE GROUP_ID=" + everyone), groups.GroupHostsCount(session, everyone).ToString());
            }
        }

        [Fact]
        public void ADGroupsUsage_WithoutAggregation_OnMariaDb_GivesTheGroupsHours()
        {
            var server = AddServer(Unique("flex-"), (Unique("host") + ".example.test", 27004));
            var license = AddFeature(server, Unique("ARC/INFO-"), 2);
            var frank = AddUser(Unique("frank"));
            // The session starts at 08:00.
            var inUse = AddSession(license, frank, "WS-Frank", new DateTime(2026, 1, 5, 8, 0, 0), 1);
            // The helper leaves sessions open, so the end is set to 10:00 by raw SQL, giving a
            // two-hour session.
            Sql("UPDATE jalderen_used_licenses_hs SET END_TIME_UTC='2026-01-05 10:00:00' WHERE ID=" + inUse.ID);

            // The window covers the whole day of the session. The group holds only frank, by name.
            var usage = new LicenseInUseRepository(Customer).GetADGroupsUsage(new DateTime(2026, 1, 5), new DateTime(2026, 1, 6),
                new List<ADUsersGroup> { new ADUsersGroup { Name = "Engineering", Users = new List<string> { frank.UserName } } }, null);
            Assert.Equal("Engineering", usage.Single().GroupName);
            // 10:00 − 08:00 = 2 hours with one licence, so the group's usage is 2.
            Assert.Equal(2m, usage.Single().Usage);
        }

        /// <summary>
        /// The configuration keys the server reads by name: ConfigService's key constants, and the names its callers
        /// pass as literals (AgentsListener, AlertsHandler, ExportManager, MonitoredProcessRepository, ProcessCycleInfo
        /// handler, ServerChecks, TokenFlexLogic, LMHandler, RequestProcessor.*...).
        /// </summary>
        static readonly string[] ConfigKeys = typeof(ConfigService).GetFields(BindingFlags.Public | BindingFlags.Static)
            .Where(f => f.IsLiteral && f.FieldType == typeof(string)).Select(f => (string)f.GetRawConstantValue())
            .Concat(new[]
            {
                "agent_manifest_path", "agent_msi_location", "agent_release_extensions_at_shutdown", "agent_release_user_extensions_at_shutdown",
                "agent_show_extensions_on_startup", "agent_use_automatic_updates", "alerts_interval_in_minutes", "alerts_polling_interval_in_minutes",
                "api_port_secured", "api_service_port", "billing_cart_url", "default_extension_cycle_time", "default_idle_timeout_in_minutes",
                "default_trashhold", "denial_usage_tolerance_interval", "dns_resolve_time", "enable_file_fetching", "extension_cpu_rate",
                "extension_io_rate", "extension_user_rate", "fetch_file_download_path", "fetch_file_timeout", "fetch_file_url",
                "if_extension_over_used_release_and_dont_shutdown", "license_reservation_period", "logging_listener_port", "logging_listener_secure",
                "minimum_inactivity_time_in_minutes", "new_version_notification_frequency", "notify_denied_license_available",
                "override_existing_project_when_saving", "project_session_usage_tolerance_interval", "router_port_secured", "router_service_port",
                "run_dns_resolving", "run_shutdown_all", "save_process_activity", "server_manifest_path", "shutdown_all_time", "sms_clickatell_api_id",
                "sms_pwd", "sms_server_url", "sms_use_unicode", "sms_username", "support_spacious_usernames", "temp_projects_location",
                "tflex_default_familes_url", "token_flex_computation_time", "token_flex_double_charge_suspect_sessions_dist",
                "token_flex_early_session_time", "token_flex_idle_period", "track_true_denials_only", "ui_listener_port", "ui_listener_secure",
                "user_privacy_mode",
            }).ToArray();

        [Fact]
        public void ConfigRows_EveryKeyTheServerReads_IsInTheCreatedAndInTheUpgradedDatabase()
        {
            // The MySql scripts folder found from the repository root.
            string scripts = Path.Combine(ServerFixture.RepoRoot, "041_BravaTia", "scripts", "MySql");
            // A fresh database name for each run, dropped in finally.
            string name = "bravatia_cfg_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // mariadb's -N drops column headers and -B prints bare rows, one per line, so the
            // output can be split on '\n'.
            string Run(string sql) => ServerFixture.Run("mariadb", "-N -B " + name, sql);
            // Created outside the try, so finally only drops a database that this test created.
            ServerFixture.Run("mariadb", "-e \"CREATE DATABASE `" + name + "`\"");
            try
            {
                // Single() requires exactly one create script matching the pattern.
                Run(File.ReadAllText(Directory.GetFiles(scripts, "*_create_3.4.1.m.sql").Single()));
                // Every key the server reads must be a row created by the script.
                Assert.Empty(ConfigKeys.Except(Run("SELECT CONFIG_NAME FROM jalderen_config").Split('\n')));

                // An older database holding part of the rows: the upgrade adds the missing ones and repeats none.
                Run("DELETE FROM jalderen_config WHERE ID % 2 = 0");
                // The upgrade script runs over the rows left after every even-ID row was deleted.
                Run(File.ReadAllText(Directory.GetFiles(scripts, "*_3.4.0_3.4.1.m_upgrade.sql").Single()));
                // The trailing newline would give an empty entry; it is dropped so that it cannot
                // affect the duplicate check.
                var names = Run("SELECT CONFIG_NAME FROM jalderen_config").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Empty(ConfigKeys.Except(names));
                // Equal counts mean the upgrade inserted no name a second time.
                Assert.Equal(names.Length, names.Distinct().Count());
            }
            finally
            {
                // Runs whether the test passes or fails, so throwaway databases do not pile up.
                ServerFixture.Run("mariadb", "-e \"DROP DATABASE IF EXISTS `" + name + "`\"");
            }
        }

        [Fact]
        public void VersionCheck_ReadsJalderenVersion_AndAlertsOnAMismatch()
        {
            // BravaTia_Services' constructor reads JALDEREN_VERSION and compares it with the server's x.y.z.0.
            Assert.Equal("3.4.1.0", Sql("SELECT VERSION_NAME FROM jalderen_version"));
            // Counts only alerts of the version-mismatch type.
            string alerts = "SELECT COUNT(*) FROM jalderen_easyadmin_alerts WHERE MESSAGE_TYPE=" + (int)ConsoleAlertMessageType.ServerAndDBVersionsAreNotMatching;
            // Construction runs the check; Dispose releases the service right away.
            new BravaTia_Services().Dispose();
            // With the version matching, no alert is left.
            Assert.Equal("0", Sql(alerts));

            // An older version in the table makes the next start see a mismatch.
            Sql("UPDATE jalderen_version SET VERSION_NAME='3.4.0.0'");
            try
            {
                // This start must raise exactly one alert.
                new BravaTia_Services().Dispose();
                Assert.Equal("1", Sql(alerts));
            }
            finally
            {
                // Restored in finally, so the other tests see the matching version again.
                Sql("UPDATE jalderen_version SET VERSION_NAME='3.4.1.0'");
            }
            // The next start on a matching database clears the alert again.
            new BravaTia_Services().Dispose();
            // The count drops back to 0, so the alert is removed, not just no longer added.
            Assert.Equal("0", Sql(alerts));
        }

        [Fact]
        public void MonitoredProcess_WithTwoFeatures_IsReadOnceWithItsFeatures()
        {
            string name = Unique("proc-"), vendor = Unique("vendor");
            var repo = new MonitoredProcessRepository(Customer);
            var process = new MonitoredProcess { ProcName = name, Vendor = vendor, Enabled = '1', IsDeleted = '0', IsFake = '1' };
            // The process is stored before its features, which point at it through ParentProc.
            repo.Add(process);
            repo.AddProcessFeature(new MonitoredProcFeature { FeatureName = "Viewer", ParentProc = process });
            repo.AddProcessFeature(new MonitoredProcFeature { FeatureName = "Editor", ParentProc = process });

            // Single() over the lookup means the two features did not produce two process rows;
            // the one process carries both features.
            Assert.Equal(2, Assert.Single(repo.GetByNames(new List<string> { name }, initFeatures: true)).ProcFeatures.Count);
            // With IsFake '1' and a vendor used by no other process, the unmanaged-by-vendor query
            // finds exactly this process.
            Assert.Single(repo.GetUnmanagedByVendors(new List<string> { vendor }, initFeatures: true));
        }

        /// <summary>
        /// The nightly TokenFlex job recomputes a day vendor by vendor, clearing the day's usage of the vendor first; the
        /// other vendors' usage of that day, computed just before, stays.
        /// </summary>
        [Fact]
        public void TokenFlexUsage_OfADayClearedForOneVendor_KeepsTheOtherVendorsUsage()
        {
            // Two vendors with unique names, so rows from other runs cannot match.
            string first = Unique("tflex-"), second = Unique("tflex-");
            // Each vendor gets its own family and one usage row on the same day.
            foreach (string vendor in new[] { first, second })
                Sql($"INSERT INTO tflx_families (FAMILY_NAME, VENDOR, TOKEN_RATE) VALUES ('CAD', '{vendor}', 1);" +
                    $"INSERT INTO tflx_usage (FAMILY, USAGE_DATE, TOKENS_WEIGHT) SELECT ID, '2026-03-04', 1 FROM tflx_families WHERE VENDOR='{vendor}'");
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var tx = session.BeginTransaction())
            {
                // The delete for the second vendor returns 1, the number of rows it removed;
                // .Result waits for the task.
                Assert.Equal(1, new BravaTia.Server.DAL.Repositories.TokenFlex.TFlexUsageRepository(Customer).DeleteTokenUsage(new DateTime(2026, 3, 4), second, session).Result);
                tx.Commit();
            }
            string usage = "SELECT COUNT(*) FROM tflx_usage u JOIN tflx_families f ON f.ID=u.FAMILY WHERE f.VENDOR=";
            // The first vendor's usage for that day is left in place.
            Assert.Equal("1", Sql(usage + $"'{first}'"));
            Assert.Equal("0", Sql(usage + $"'{second}'"));
        }

        [Fact]
        public void UserSettings_OfAUserNameWithAnUnderscore_AreThatUsers()
        {
            // The two user names differ only in '_' versus 'x' after a shared unique prefix.
            string prefix = Unique("ann");
            var ann = AddUser(prefix + "_lee");
            // In a SQL LIKE pattern '_' matches any single character, so a lookup that treated the
            // name as a pattern would also match this user.
            var other = AddUser(prefix + "xlee");
            // Each user gets a different date format, so the returned value shows which user's row
            // was read.
            Sql("INSERT INTO jalderen_user_settings (DATE_FORMAT, USER_ID) VALUES ('dd/MM/yyyy', " + ann.ID + "), ('MM/dd/yyyy', " + other.ID + ")");

            // The format must be dd/MM/yyyy, ann's own, and not the other user's.
            Assert.Equal("dd/MM/yyyy", new UserSettingsRepository(Customer).GetByUserName(prefix + "_lee").DateFormat);
        }
    }
}
