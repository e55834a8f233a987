/*
 * Drives the report, project and licence-session jobs against usage the tests store themselves.
 * StoredUsage writes servers, features and historic sessions through the server's own builders and
 * repositories. Each report test uses its own licence server and its own fixed day, because the
 * reports read the whole database. Requests are built from the Period, Date and Page helpers.
 * STATISTICS2 gets a hand-built XmlAnalyzer so the time zone can sit on MESSAGE. After every test
 * Dispose closes the features StoredUsage left open. The working-hours test changes shared
 * configuration and puts the shipped week back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licenses;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using Xunit;
using License = BravaTia.Server.DAL.Domain.License;
using LicenseInUse = BravaTia.Server.Services.DataContracts.LicenseInUse;

namespace ServerUi.Tests
{
    // Projects, reports and licence-session jobs UIListener.PerformRequest hands to RequestProcessor after its
    // licence gate (and, for projects, after the project-billing licence flag), without ACL.
    [Collection("server")]
    public class ReportsTests : UiJobTest, IDisposable
    {
        /// <summary>
        /// Each test class in the "server" collection shares the fixture.
        /// </summary>
        public ReportsTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards. StoredUsage's
        /// server queue is static, so this closes every server's features queued since the last
        /// drain, not only this test's.
        /// </summary>
        public void Dispose() => StoredUsage.CloseFeatures(Server);

        [Fact]
        public void Projects_AddListDelete()
        {
            string name = Unique("proj");
            // The project is added enabled. The job runs with a null session and ACL off.
            var added = RequestProcessor.ProcessAddProjectRequest(Request("ADD_PROJECT_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_name\">{name}</PARAM><PARAM name=\"enabled\">true</PARAM></PARAMETERS>"), null, false);
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(added));
            // The ID is read back by name; an empty result means no row was stored.
            string id = Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{name}'").Trim();
            Assert.NotEqual("", id);

            // show_disabled true makes the list include the project whatever its enabled state.
            Assert.Contains(name, RequestProcessor.ProcessProjectsListRequest(Request("PROJECTS_LIST_REQUEST",
                "<PARAMETERS><PARAM name=\"show_disabled\">true</PARAM></PARAMETERS>")).ToString());

            // The delete job takes the project by ID.
            var deleted = RequestProcessor.ProcessDeleteProjectsRequest(Request("DELETE_PROJECTS_REQUEST", $"<ID>{id}</ID>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(deleted));
            // An empty result shows the row itself was deleted, not just disabled.
            Assert.Equal("", Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{name}'").Trim());
        }

        [Fact]
        public void Denials_EmptyPeriod_GivesAnEmptyReport()
        {
            // The period is one day with no stored denials. The list of servers to leave out is
            // empty, as in the not-in-use tests.
            var reply = RequestProcessor.ProcessDenialsRequest(Request("DENIALS_REQUEST",
                "<PARAMETERS><PARAM name=\"start_time\">2001,1,1,0,0,0</PARAM><PARAM name=\"end_time\">2001,1,2,0,0,0</PARAM></PARAMETERS>"),
                false, new List<int>());

            // An empty period still yields a Denials reply, not an error.
            Assert.Equal(MessageTypes.Denials, TypeOf(reply));
        }

        [Fact]
        public void CloseApplication_NoSuchLicenseInUse_IsAlreadyReleased()
        {
            string user = Unique("closer");
            // The user exists, so the request fails only for lack of a matching licence in use.
            LoginTests.AddUser(user, "Pw#45678");

            var reply = RequestProcessor.ProcessCloseApplicationRequest(Request("CLOSE_APPLICATION_REQUEST",
                $"<PARAMETERS><PARAM name=\"username\">{user}</PARAM><PARAM name=\"workstation\">ws1</PARAM>" +
                "<PARAM name=\"server\">27000@lm1</PARAM><PARAM name=\"vendor\">adskflex</PARAM><PARAM name=\"feature\">acad</PARAM></PARAMETERS>"));

            // StartsWith is used because the message goes on after this fixed opening.
            Assert.StartsWith("The license was already released", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // Reports on sessions of past days, one day per job so that the reports, which read the whole database, see only
        // their own data; each test has its own licence server.
        private static readonly DateTime UtilizationDay = new DateTime(2011, 5, 2, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime NotInUseDay = new DateTime(2011, 6, 6, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime IdleDay = new DateTime(2011, 7, 4, 0, 0, 0, DateTimeKind.Utc);
        private static readonly DateTime StatisticsDay = new DateTime(2010, 5, 3, 0, 0, 0, DateTimeKind.Utc); // a Monday

        // Sessions 02:00-06:00 and 04:00-05:00 of one feature (2 licences) in 00:00-10:00: 6 h at no licence, 3 h at
        // one, 1 h at two; each level's share of the time, and the share at that level or above.
        [Fact]
        public void LicenseUtilization_ShareOfTheTimeAtEachLevel()
        {
            // A unique description gives the test its own licence server.
            var server = StoredUsage.AddServer(Unique("util"));
            // The feature has 2 licences from the start of the day, so every level from 0 to 2 can
            // occur.
            var feature = StoredUsage.AddFeature(server, "acad", 2, UtilizationDay);
            // The sessions overlap from 04:00 to 05:00.
            StoredUsage.AddSessions(feature, StoredUsage.Session("u1", UtilizationDay.AddHours(2), UtilizationDay.AddHours(6)),
                StoredUsage.Session("u2", UtilizationDay.AddHours(4), UtilizationDay.AddHours(5)));

            // The FEATURE element names the server by description, plus the vendor, feature and
            // version "1.0" that AddFeature stores. The period is the first 10 hours of the day.
            var reply = Xml(RequestProcessor.ProcessLicenseUtilizationRequest(Request("LICENSE_UTILIZATION_REQUEST",
                $"<PARAMETERS><FEATURE server=\"{server.Description}\" vendor=\"{StoredUsage.Vendor}\" feature=\"acad\" version=\"1.0\"/>" +
                Period(UtilizationDay, UtilizationDay.AddHours(10)) + "</PARAMETERS>"), false));

            // The total is the feature's quantity, 2.
            Assert.Equal("2", ((XmlElement)reply.SelectSingleNode("//UTILIZATIONS")).GetAttribute("total_num_of_licenses"));
            // Each UTILIZATION is keyed by its level, the number of licences in use.
            var levels = reply.SelectNodes("//UTILIZATION").Cast<XmlElement>().ToDictionary(l => l.GetAttribute("num_of_licenses"));
            // Of the 10 hours, 0–2 and 6–10 have no licence in use: 6 h, or 60%. Then 2–4 and 5–6
            // have one: 3 h, or 30%. Finally 4–5 has two: 1 h, or 10%.
            Assert.Equal("60", levels["0"].GetAttribute("usage_percentage"));
            Assert.Equal("30", levels["1"].GetAttribute("usage_percentage"));
            Assert.Equal("10", levels["2"].GetAttribute("usage_percentage"));
            // The aggregate adds the levels at or above its own: 30 + 10 = 40 for level 1, and 60
            // + 30 + 10 = 100 for level 0.
            Assert.Equal("40", levels["1"].GetAttribute("usage_percentage_aggr"));
            Assert.Equal("100", levels["0"].GetAttribute("usage_percentage_aggr"));
        }

        // Of a server's two open features, the one nobody used in the period is listed, with its quantity.
        [Fact]
        public void LicenseNotInUse_ListsTheFeatureNobodyUsed()
        {
            var server = StoredUsage.AddServer(Unique("nnu"));
            // The used feature has 3 licences and the idle one 5; the reply must report the idle
            // one's quantity.
            var used = StoredUsage.AddFeature(server, "used", 3, NotInUseDay);
            StoredUsage.AddFeature(server, "idle", 5, NotInUseDay);
            // One hour of use inside the period is enough to keep the "used" feature out of the
            // list.
            StoredUsage.AddSessions(used, StoredUsage.Session("u1", NotInUseDay.AddHours(9), NotInUseDay.AddHours(10)));

            // The paging element goes after PARAMETERS, as the UI sends it. The empty list leaves
            // out no server.
            var reply = Xml(RequestProcessor.ProcessLicenseNotInUseRequest(Request("LICENSE_NOT_IN_USE_REQUEST",
                $"<PARAMETERS><PARAM name=\"server\">{server.Description}</PARAM>" + Period(NotInUseDay, NotInUseDay.AddDays(1)) + "</PARAMETERS>" + Page),
                false, new List<int>()));

            // Assert.Single fails if the used feature also shows up.
            var feature = Assert.Single(reply.SelectNodes("/ULM/FEATURES/FEATURE").Cast<XmlElement>());
            Assert.Equal("idle", feature.GetAttribute("name"));
            Assert.Equal("5", feature.GetAttribute("quantity"));
        }

        // GeneralStatisticsCollector's hourly step stores the hour's figures; STATISTICS2 reads the last whole hour and
        // the average of the working day's hours (Monday, 08:00-17:00 UTC in the shipped week).
        [Fact]
        public void Statistics2_LastHourAndWorkingDay()
        {
            var server = StoredUsage.AddServer(Unique("stat"));
            // The feature has 4 licences, so the efficiency below is the licence time used out of
            // 4 licence-hours per hour.
            var feature = StoredUsage.AddFeature(server, "stat", 4, StatisticsDay);
            // The sessions run 10:00–10:30 and 10:15–11:00, which overlap inside one hour.
            StoredUsage.AddSessions(feature, StoredUsage.Session("u1", StatisticsDay.AddHours(10), StatisticsDay.AddHours(10.5)),
                StoredUsage.Session("u2", StatisticsDay.AddHours(10.25), StatisticsDay.AddHours(11)));
            // This runs the hourly step for the hour starting at 10:00 and stores its figures, as
            // GeneralStatisticsCollector would.
            new GeneralStatisticsPerHourRepository(Customer).CreateGeneralStatisticsPerHour(StatisticsDay.AddHours(10));

            // The request falls at 11:18, so the last whole hour is 10:00–11:00, the hour just
            // stored.
            var info = Statistics2(StatisticsDay.AddHours(11.3));

            Assert.Equal("2", info.GetAttribute("hour_user_count"));
            // 0.5 h + 0.75 h = 1.25 licence-hours used, out of 4 licences × 1 h; 1.25 / 4 =
            // 31.25%.
            Assert.Equal("31.25%", info.GetAttribute("hour_efficiency"));
            // The working day's only stored hour is 10:00, so its daily figures equal that hour's.
            Assert.Equal("2", info.GetAttribute("daily_users_count"));
            Assert.Equal("31.25%", info.GetAttribute("daily_efficiency"));
        }

        // A session 09:00-12:00 idle 10:00-10:30 and from 11:30 on (cut at the session's end): 1 h idle, a third.
        [Fact]
        public void SessionIdleTimes_TotalAndShareOfTheSession()
        {
            var server = StoredUsage.AddServer(Unique("idle"));
            // A single licence keeps the session's share simple: idle time over the session's 3
            // hours.
            var feature = StoredUsage.AddFeature(server, "idle", 1, IdleDay);
            var session = StoredUsage.AddSessions(feature, StoredUsage.Session("u1", IdleDay.AddHours(9), IdleDay.AddHours(12))).Single();
            var idleRepository = new SessionIdleTimeRepository(Customer);
            // DeltaInSeconds is the idle span: 30 minutes = 1800 s.
            idleRepository.Add(new SessionIdleTime { UsedLicenseID = session.ID.Value, StartIdleUtc = IdleDay.AddHours(10), EndIdleUtc = IdleDay.AddHours(10.5), DeltaInSeconds = 1800 });
            // This idle span runs 90 minutes (5400 s) and goes one hour past the session's end at
            // 12:00.
            idleRepository.Add(new SessionIdleTime { UsedLicenseID = session.ID.Value, StartIdleUtc = IdleDay.AddHours(11.5), EndIdleUtc = IdleDay.AddHours(13), DeltaInSeconds = 5400 });

            // The session is named by the ID its stored row received.
            var idle = (XmlElement)Xml(RequestProcessor.GetSessionIdleTimes(Request("GET_SESSION_IDLE_TIMES_REQUEST",
                $"<PARAMETERS><PARAM name=\"usage_session_id\">{session.ID}</PARAM></PARAMETERS>"))).SelectSingleNode("/ULM/IDLE_TIMES");

            Assert.Equal("idle", idle.GetAttribute("feature_name"));
            // Total idle is 0.5 h, plus 0.5 h of the second span cut at 12:00: 1 h in all.
            Assert.Equal("1", idle.GetAttribute("total_idle_time"));
            // That is 1 h of the 3-hour session: 1 / 3 = 33.33%.
            Assert.Equal("33.33", idle.GetAttribute("idle_time_percentage"));
            // Both idle rows are listed, including the one that runs past the session's end.
            Assert.Equal(2, idle.SelectNodes("IDLE_TIME").Count);
        }

        // Rules of the utilization report: a request it cannot read is answered with its reason; with weekends ignored
        // only weekdays' time counts (the shipped week: Saturday and Sunday off); when the number of licences changed
        // in the period only the licence counts over time come back.
        [Theory]
        [InlineData("", "Please choose a feature")]
        [InlineData("<FEATURE server=\"s\" vendor=\"v\" feature=\"f\"/>", "Please enter start time")]
        public void LicenseUtilization_UnreadableRequest_GetsItsReason(string parameters, string reason)
        {
            // Each case leaves out the first piece the report needs. With no FEATURE the report
            // asks for one; with a feature but no period it asks for the start time.
            var reply = RequestProcessor.ProcessLicenseUtilizationRequest(Request("LICENSE_UTILIZATION_REQUEST", $"<PARAMETERS>{parameters}</PARAMETERS>"), false);

            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(reply));
            Assert.Equal(reason, Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        [Fact]
        public void LicenseUtilization_IgnoringWeekends_CountsWeekdaysOnly()
        {
            // Four days after the utilization day, a day the variable names Friday.
            DateTime friday = UtilizationDay.AddDays(4);
            var server = StoredUsage.AddServer(Unique("wkend"));
            var feature = StoredUsage.AddFeature(server, "acad", 1, friday);
            // Friday has 6 hours of use from midnight; Saturday has 8 hours from 09:00.
            StoredUsage.AddSessions(feature, StoredUsage.Session("u1", friday, friday.AddHours(6)),
                StoredUsage.Session("u2", friday.AddDays(1).AddHours(9), friday.AddDays(1).AddHours(17)));

            // The period runs from Friday midnight for three days, with ignore_weekends on.
            var levels = Xml(RequestProcessor.ProcessLicenseUtilizationRequest(Request("LICENSE_UTILIZATION_REQUEST",
                $"<PARAMETERS><FEATURE server=\"{server.Description}\" vendor=\"{StoredUsage.Vendor}\" feature=\"acad\" version=\"1.0\"/>" +
                Period(friday, friday.AddDays(3)) + "<PARAM name=\"ignore_weekends\">true</PARAM></PARAMETERS>"), false))
                .SelectNodes("//UTILIZATION").Cast<XmlElement>().ToDictionary(l => l.GetAttribute("num_of_licenses"), l => l.GetAttribute("usage_percentage"));

            // Only Friday's 24 h count, and Saturday's 8 h drop out. 6 h in use is 25% and 18 h
            // unused is 75%.
            Assert.Equal("25", levels["1"]);
            Assert.Equal("75", levels["0"]);
        }

        [Fact]
        public void LicenseUtilization_LicenceCountChanged_GivesTheCountsOverTime()
        {
            // Two weeks after the utilization day, so this test has a day to itself.
            DateTime day = UtilizationDay.AddDays(14);
            var server = StoredUsage.AddServer(Unique("grow"));
            // 2 licences run until hour 5, and 3 licences run from hour 5; the count changes
            // within the period.
            StoredUsage.AddFeature(server, "acad", 2, day, day.AddHours(5));
            StoredUsage.AddFeature(server, "acad", 3, day.AddHours(5));

            var reply = Xml(RequestProcessor.ProcessLicenseUtilizationRequest(Request("LICENSE_UTILIZATION_REQUEST",
                $"<PARAMETERS><FEATURE server=\"{server.Description}\" vendor=\"{StoredUsage.Vendor}\" feature=\"acad\" version=\"1.0\"/>" +
                Period(day, day.AddHours(10)) + "</PARAMETERS>"), false));

            // With a changing count the reply holds no utilization levels.
            Assert.Empty(reply.SelectNodes("//UTILIZATION"));
            // Distinct drops repeats and keeps the order, so the totals must show 2 first and then
            // 3.
            Assert.Equal(new[] { "2", "3" }, reply.SelectNodes("//TOTALS/TOTAL").Cast<XmlElement>().Select(t => t.GetAttribute("num_of_licenses")).Distinct());
        }

        // The servers the session may not see (ACL) are left out of the not-in-use list, as are features in use at any
        // moment of the period.
        [Fact]
        public void LicenseNotInUse_DeniedServerLeftOut()
        {
            var server = StoredUsage.AddServer(Unique("nnu"));
            // The single feature has no sessions, so it counts as not in use.
            StoredUsage.AddFeature(server, "idle", 5, NotInUseDay);
            string request = $"<PARAMETERS><PARAM name=\"server\">{server.Description}</PARAM>" + Period(NotInUseDay, NotInUseDay.AddDays(1)) + "</PARAMETERS>" + Page;

            // With no server left out, the idle feature is listed.
            Assert.Single(Xml(RequestProcessor.ProcessLicenseNotInUseRequest(Request("LICENSE_NOT_IN_USE_REQUEST", request), false, new List<int>()))
                .SelectNodes("/ULM/FEATURES/FEATURE"));
            // With this server's ID in the list, its feature is dropped.
            Assert.Empty(Xml(RequestProcessor.ProcessLicenseNotInUseRequest(Request("LICENSE_NOT_IN_USE_REQUEST", request), false, new List<int> { server.ID }))
                .SelectNodes("/ULM/FEATURES/FEATURE"));
        }

        // STATISTICS2 without a usable time zone, for an hour with no stored figures, and on a day off of the week.
        [Fact]
        public void Statistics2_NoTimeZone_NoFigures_DayOff()
        {
            // Without a request time and with a zone that cannot be resolved, the hour count is 0
            // and the daily count is N/A.
            var noZone = Statistics2(null, "Nowhere/Atlantis");
            Assert.Equal(("0", "N/A"), (noZone.GetAttribute("hour_user_count"), noZone.GetAttribute("daily_users_count")));

            // The day after the statistics day at 09:30 asks for the 08:00–09:00 hour, which has
            // no stored figures, so every value is zero.
            var noFigures = Statistics2(StatisticsDay.AddDays(1).AddHours(9.5));
            Assert.Equal(("0", "0%", "0"), (noFigures.GetAttribute("hour_user_count"), noFigures.GetAttribute("hour_efficiency"), noFigures.GetAttribute("daily_users_count")));

            // The day before is off in the shipped week, so the daily figures are N/A.
            var sunday = Statistics2(StatisticsDay.AddDays(-1).AddHours(12));
            Assert.Equal(("N/A", "N/A"), (sunday.GetAttribute("daily_users_count"), sunday.GetAttribute("daily_efficiency")));
        }

        // SET_WORKING_HOURS stores the days and hours sent (GET_WORKING_HOURS gives them back); a start after the end,
        // or hours it cannot read, are refused. The shipped week is put back at the end.
        [Fact]
        public void WorkingHours_SetAndGet_StartAfterEndRefused()
        {
            // Each week sets start, end and first day Monday. Monday to Thursday (index 0–3) are
            // always working days, Friday follows the flag, and the weekend is off.
            string Week(string start, string end, bool friday)
                => $"<PARAM name=\"start\">{start}</PARAM><PARAM name=\"end\">{end}</PARAM><PARAM name=\"first_day\">Monday</PARAM>" +
                   string.Concat(new[] { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" }
                       .Select((d, i) => $"<PARAM name=\"{d}\">{(i < 4 || (i == 4 && friday) ? "true" : "false")}</PARAM>"));
            // Working hours are shared configuration that the STATISTICS2 and weekend tests read,
            // so the finally block restores them even when an assertion fails.
            try
            {
                // The week sets 09:30–18:00 with Friday off.
                Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessSetWorkingHours(Request("SET_WORKING_HOURS_REQUEST", Week("09:30", "18:00", false)), null, false)));

                var hours = Xml(RequestProcessor.ProcessGetWorkingHours(Request("GET_WORKING_HOURS_REQUEST")));
                Assert.Equal("09:30", hours.SelectSingleNode("/ULM/PARAM[@name='start']").InnerText);
                Assert.Equal("18:00", hours.SelectSingleNode("/ULM/PARAM[@name='end']").InnerText);
                // Day flags come back as "True" and "False", with capital letters.
                Assert.Equal("True", hours.SelectSingleNode("/ULM/PARAM[@name='Thursday']").InnerText);
                Assert.Equal("False", hours.SelectSingleNode("/ULM/PARAM[@name='Friday']").InnerText);
                // The first day of the week is kept in the customer's configuration.
                Assert.Equal("Monday", CustomerMapper.Map[Customer].Config.Get("first_day_of_week"));

                // Both rejected weeks mark Friday as a working day, which the check on Friday
                // below relies on.
                var late = RequestProcessor.ProcessSetWorkingHours(Request("SET_WORKING_HOURS_REQUEST", Week("18:00", "09:00", true)), null, false);
                Assert.Equal("Start time should be earlier than end time", Xml(late).SelectSingleNode("/ULM/MESSAGE").InnerText);
                var unreadable = RequestProcessor.ProcessSetWorkingHours(Request("SET_WORKING_HOURS_REQUEST", Week("soon", "later", true)), null, false);
                Assert.Equal("Cannot parse working hours", Xml(unreadable).SelectSingleNode("/ULM/MESSAGE").InnerText);
                // Friday is still 0, so neither rejected request stored any part of its week.
                Assert.Equal("0", Server.Sql("SELECT WORK_DAY FROM jalderen_workdays WHERE WEEK_DAY='Friday'").Trim());
            }
            finally
            {
                // This puts back 08:00–17:00 with Friday as a working day.
                RequestProcessor.ProcessSetWorkingHours(Request("SET_WORKING_HOURS_REQUEST", Week("08:00", "17:00", true)), null, false);
            }
        }

        // The idle-time chart: the session split into its active and idle parts, the idle part past the end cut off.
        [Fact]
        public void SessionIdleTimes_Chart_ActiveAndIdleParts()
        {
            var server = StoredUsage.AddServer(Unique("idle"));
            var feature = StoredUsage.AddFeature(server, "idle", 1, IdleDay);
            var session = StoredUsage.AddSessions(feature, StoredUsage.Session("u1", IdleDay.AddHours(9), IdleDay.AddHours(12))).Single();
            // The idle span runs 11:00–13:00 (7200 s); only 11:00–12:00 falls inside the session.
            new SessionIdleTimeRepository(Customer).Add(new SessionIdleTime { UsedLicenseID = session.ID.Value, StartIdleUtc = IdleDay.AddHours(11), EndIdleUtc = IdleDay.AddHours(13), DeltaInSeconds = 7200 });

            var chart = Xml(RequestProcessor.GetSessionIdleTimes(Request("GET_SESSION_IDLE_TIMES_REQUEST",
                $"<PARAMETERS><PARAM name=\"usage_session_id\">{session.ID}</PARAM><PARAM name=\"chart\">1</PARAM></PARAMETERS>")));

            // The chart has two parts in order, active then idle.
            Assert.Equal(new[] { "0", "1" }, chart.SelectNodes("//*[@is_idle]").Cast<XmlElement>().Select(p => p.GetAttribute("is_idle")));
            var total = (XmlElement)chart.SelectSingleNode("//*[@total_idle_time]");
            // The chart carries the same totals as the list: 1 h of 3 h, or 33.33%.
            Assert.Equal(("1", "33.33"), (total.GetAttribute("total_idle_time"), total.GetAttribute("idle_time_percentage")));
        }

        /// <summary>
        /// The message is written out in full so the timezone attribute sits on MESSAGE.
        /// request_time_utc is left out when no time is given. The helper returns the reply's Info
        /// element.
        /// </summary>
        private static XmlElement Statistics2(DateTime? requestTimeUtc, string timeZone = "UTC")
            => (XmlElement)Xml(RequestProcessor.ProcessStatistics2Request(new XmlAnalyzer(
                $"<ULM><MESSAGE type=\"STATISTICS2_REQUEST\" timezone=\"{timeZone}\"/><PARAMETERS>" +
                (requestTimeUtc == null ? "" : $"<PARAM name=\"request_time_utc\">{Date(requestTimeUtc.Value)}</PARAM>") + "</PARAMETERS></ULM>",
                Customer, null))).SelectSingleNode("/ULM/MESSAGE/Info");

        // The page the UI asks for with every list.
        internal const string Page = "<PAGING start_record=\"0\" page_size=\"50\"/>";

        /// <summary>
        /// Invariant culture with no zero padding: 09:30:00 on day 3 of month 5 gives
        /// "yyyy,5,3,9,30,0".
        /// </summary>
        internal static string Date(DateTime utc) => utc.ToString("yyyy,M,d,H,m,s", CultureInfo.InvariantCulture);

        /// <summary>
        /// The same start_time and end_time PARAMs serve both the report requests and the cleanup
        /// tests' format.
        /// </summary>
        internal static string Period(DateTime startUtc, DateTime endUtc)
            => $"<PARAM name=\"start_time\">{Date(startUtc)}</PARAM><PARAM name=\"end_time\">{Date(endUtc)}</PARAM>";
    }

    // Licence servers, features and sessions stored as the server stores them: the server row as LicenseServerRepository
    // saves it; the feature as the logs uploader's AddLicenseInfo does after its licence check (UploaderFeatureBuilder ->
    // LicenseRepository.Add/AddQuantity); the sessions as its AddLicenseUsage does (UploaderSessionBuilder ->
    // UsagePersistenceHandler.HandleStart -> LicenseInUseRepository.Add).
    internal static class StoredUsage
    {
        /// <summary>
        /// Used by every stored server and feature, and by the tests' report requests to name the
        /// vendor.
        /// </summary>
        public const string Vendor = "adskflex";
        /// <summary>
        /// The customer name under which every repository and database session here is opened.
        /// </summary>
        private const string Customer = "none";
        /// <summary>
        /// The uploader builders and UsagePersistenceHandler below are given this logger.
        /// </summary>
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(StoredUsage));

        /// <summary>
        /// The IDs of every server added by any test, kept until CloseFeatures drains them. The
        /// queue is concurrent because test classes outside the collection may run at the same
        /// time.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentQueue<int> Servers = new System.Collections.Concurrent.ConcurrentQueue<int>();

        // After a test: the open features of its servers end now, so that other tests counting the database's open
        // licences (LiveStateTests) do not see them.
        public static void CloseFeatures(ServerFixture server)
        {
            // The loop drains the queue first, so each server's features are closed once.
            var ids = new List<int>();
            while (Servers.TryDequeue(out int id)) ids.Add(id);
            // The update is skipped when no server was added, which avoids an empty IN () list.
            if (ids.Count > 0)
                server.Sql($"UPDATE jalderen_license_inventory SET DATE_TO_UTC = UTC_TIMESTAMP() WHERE DATE_TO_UTC IS NULL AND LICENSE_SERVER_ID IN ({string.Join(",", ids)})");
        }

        // A configured FlexLM licence server, stored by LicenseServerRepository.Add (which also makes its ACL resources
        // server_<description> and admin_server_<description>). The UI's own way, UPDATE_BRAVATIA_CONFIG with
        // SERVERCONFIG, stops unlicensed at LMsSupervisor.CheckLicensingPortsExceeded.
        public static LicenseServer AddServer(string description, string host = "lmhost", int port = 27000, char serverSideSampling = '0')
        {
            // The server is enabled, FlexLM, in UTC with a sample rate of 60; server-side sampling
            // is the caller's choice.
            var server = new LicenseServer { Description = description, Enabled = '1', LmType = "FlexLM", VendorName = Vendor, TimeZone = "UTC", SampleRate = 60, IsTriad = '0', ServerSideSampling = serverSideSampling };
            // The host points back to its server so the two are stored together.
            server.LMHosts.Add(new LMHost { Hostname = host, Port = port, LicServer = server });
            // The server is stored in its own session and transaction. After the commit, server.ID
            // is used to queue it and to tie features to it.
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var transaction = session.BeginTransaction())
            {
                new LicenseServerRepository(Customer).Add(server, session);
                transaction.Commit();
            }
            // The server is queued so its open features end after the test.
            Servers.Enqueue(server.ID);
            return server;
        }

        // A feature of `quantity` licences issued on `issued`, perpetual unless it expires.
        public static License AddFeature(LicenseServer server, string name, int quantity, DateTime issued, DateTime? expires = null, string vendor = Vendor)
        {
            // The request has a single expiration entry: the quantity from the issue date until
            // the expiry, or the permanent date when none is given.
            var builder = new UploaderFeatureBuilder(new UploaderFeature(new AddLicenseInfoRequest
            {
                LicenseServerID = server.ID, Name = name, Vendor = vendor, Version = "1.0", FeatureKind = FeatureKind.Feature,
                LicenseType = LicenseTypes.Floating,
                ExpirationDates = new List<ExpirationDate> { new ExpirationDate { IssuingDate = issued, ExpireDate = expires ?? BravaTia.Shared.Public.Tools.PERMANENT_LICENSE_EXPIRATION_DATE, Quantity = quantity } },
            }), Log, Customer);
            // The builder gives the licence row and then its quantity periods, the same steps the
            // uploader's AddLicenseInfo takes.
            License license = builder.Build();
            var quantities = builder.BuildQuantities(license);
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var transaction = session.BeginTransaction())
            {
                var repository = new LicenseRepository(Customer);
                // The licence is added first so its quantities can reference it within the same
                // transaction.
                repository.Add(license, false, session);
                foreach (var quantityPeriod in quantities)
                {
                    // Setting the parent first ties each quantity period to the licence just
                    // added.
                    quantityPeriod.ParentLicense = license;
                    repository.AddQuantity(session, quantityPeriod);
                }
                transaction.Commit();
            }
            return license;
        }

        /// <summary>
        /// Each session holds one licence on workstation "ws1" unless told otherwise. Its times are
        /// UTC.
        /// </summary>
        public static LicenseInUse Session(string user, DateTime startUtc, DateTime endUtc, string workstation = "ws1")
            => new LicenseInUse { UserName = user, StartTime = startUtc, EndTime = endUtc, NumOfLicenses = 1, WorkstationName = workstation };

        public static IList<LicenseInUseHS> AddSessions(License license, params LicenseInUse[] sessions)
        {
            // Sessions become historic rows, with the current time as the builder's time.
            var stored = new UploaderSessionBuilder(Log, Customer, license).BuildHistoricSessions(sessions.ToList(), DateTime.UtcNow);
            var repository = new LicenseInUseRepository(Customer);
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var transaction = session.BeginTransaction())
            {
                foreach (var historicSession in stored)
                {
                    // Each row runs its creation source's start handling in the same transaction
                    // before it is added, the way AddLicenseUsage does.
                    UsagePersistenceHandler.Create(historicSession.CreationSource, historicSession, Customer, Log).HandleStart(historicSession, session);
                    repository.Add(session, historicSession);
                }
                transaction.Commit();
            }
            // The stored rows are returned with their IDs, which the idle-time tests use.
            return stored;
        }
    }
}
