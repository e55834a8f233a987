using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using Xunit;
using License = BravaTia.Server.DAL.Domain.License;

namespace ServerUi.Tests
{
    // The denials reports UIListener.PerformRequest hands to RequestProcessor after its licence gate (DENIALS_REQUEST,
    // GET_USER_DENIALS_CHART_REQUEST, GET_RECENT_LICENSE_DENIALS_REQUEST), on denials stored as the server stores
    // them. Each test has its own licence server and asks for that server only, in a period of its own.
    [Collection("server")]
    public class DenialsTests : UiJobTest, IDisposable
    {
        public DenialsTests(ServerFixture server) : base(server) { }

        public void Dispose() => StoredUsage.CloseFeatures(Server);

        private static readonly DateTime Day = new DateTime(2012, 3, 5, 0, 0, 0, DateTimeKind.Utc);

        // Two true denials and a false one of a user sampled for the first time (no default group: the placeholder
        // group 0) and of a user of a group: the list gives the true ones with their user, group and server.
        [Fact]
        public void Denials_StoredDenials_ListedWithUserGroupAndServer()
        {
            var server = StoredUsage.AddServer(Unique("den"));
            StoredUsage.AddFeature(server, "acad", 2, Day);
            var (grouped, group) = UserInGroup();
            string sampled = Unique("new");
            StoredDenials.Add(server, sampled, "acad", Day.AddHours(9));
            StoredDenials.Add(server, grouped, "acad", Day.AddHours(10));
            StoredDenials.Add(server, grouped, "acad", Day.AddHours(11), falseDenial: true);

            var reply = Denials($"<PARAM name=\"server\">{server.Description}</PARAM>" + ReportsTests.Period(Day, Day.AddDays(1)));

            Assert.Equal("2", reply.SelectSingleNode("/ULM/TOTAL").InnerText);
            var rows = reply.SelectNodes("/ULM/DENIALS/DENIAL").Cast<XmlElement>().ToDictionary(d => d.GetAttribute("user_name"));
            Assert.Equal(new[] { grouped, sampled }.OrderBy(n => n), rows.Keys.OrderBy(n => n));
            Assert.Equal(group, rows[grouped].GetAttribute("user_group"));
            Assert.Equal("", rows[sampled].GetAttribute("user_group"));
            Assert.All(rows.Values, d => Assert.Equal((server.Description, "acad", "ws1"), (d.GetAttribute("server"), d.GetAttribute("feature"), d.GetAttribute("workstation"))));
        }

        // Rules of the denials list on one server's denials: only true denials unless true_denials_only is other
        // than 1; user names, a group id or a category keep those users', that group's or that category's denials
        // (the sampled user, without a default group, is in no group).
        [Fact]
        public void Denials_TrueOnlyByDefault_FilteredByUserAndGroup()
        {
            var server = StoredUsage.AddServer(Unique("den"));
            var (grouped, group) = UserInGroup();
            string sampled = Unique("new"), feature = Unique("acad");
            StoredDenials.Add(server, sampled, feature, Day.AddHours(9));
            StoredDenials.Add(server, grouped, feature, Day.AddHours(10));
            StoredDenials.Add(server, grouped, feature, Day.AddHours(11), falseDenial: true);
            StoredDenials.Add(server, grouped, feature, Day.AddHours(12), category: DenialCategory.USER);
            string onServer = $"<PARAM name=\"server\">{server.Description}</PARAM>" + ReportsTests.Period(Day, Day.AddDays(1));
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}'").Trim();

            Assert.Equal(3, Count(onServer));
            Assert.Equal(3, Count(onServer + "<PARAM name=\"true_denials_only\">1</PARAM>"));
            Assert.Equal(4, Count(onServer + "<PARAM name=\"true_denials_only\">0</PARAM>"));
            Assert.Equal(1, Count(onServer + $"<PARAM name=\"username\">{sampled}</PARAM>"));
            Assert.Equal(2, Count(onServer + $"<PARAM name=\"group\">{groupId}</PARAM>"));
            Assert.Equal(3, Count(onServer + $"<PARAM name=\"username\">{sampled}</PARAM><PARAM name=\"username\">{grouped}</PARAM>"));
            Assert.Equal(1, Count(onServer + "<CATEGORY>USER</CATEGORY>"));
        }

        // A feature named with its server keeps that server's denials of it; named without a server, every
        // server's; the servers the session may not see (ACL) are left out.
        [Fact]
        public void Denials_ByFeatureAndServer_DeniedServersLeftOut()
        {
            var first = StoredUsage.AddServer(Unique("den"));
            var second = StoredUsage.AddServer(Unique("den"));
            string user = Unique("new"), acad = Unique("acad"), maya = Unique("maya");
            StoredDenials.Add(first, user, acad, Day.AddHours(9));
            StoredDenials.Add(first, user, maya, Day.AddHours(10));
            StoredDenials.Add(second, user, acad, Day.AddHours(11));
            string period = ReportsTests.Period(Day, Day.AddDays(1));

            Assert.Equal(1, Count(period + $"<FEATURE name=\"{acad}\" server=\"{first.Description}\" vendor=\"{StoredUsage.Vendor}\"/>"));
            Assert.Equal(2, Count(period + $"<FEATURE name=\"{acad}\"/>"));
            Assert.Equal(3, Count(period + $"<FEATURE name=\"{acad}\"/><FEATURE name=\"{maya}\"/>"));
            Assert.Equal(1, Count(period + $"<FEATURE name=\"{acad}\"/>", first.ID));
            var row = (XmlElement)Denials(period + $"<FEATURE name=\"{acad}\"/>", first.ID).SelectSingleNode("/ULM/DENIALS/DENIAL");
            Assert.Equal(second.Description, row.GetAttribute("server"));
        }

        // Both ends of the period are kept: a denial at the start or at the end time is in it, one a second later
        // is not.
        [Fact]
        public void Denials_PeriodBoundsAreInclusive()
        {
            var server = StoredUsage.AddServer(Unique("den"));
            string user = Unique("new"), feature = Unique("acad");
            StoredDenials.Add(server, user, feature, Day.AddHours(9));
            StoredDenials.Add(server, user, feature, Day.AddHours(10));
            string onServer = $"<PARAM name=\"server\">{server.Description}</PARAM>";

            Assert.Equal(2, Count(onServer + ReportsTests.Period(Day.AddHours(9), Day.AddHours(10))));
            Assert.Equal(1, Count(onServer + ReportsTests.Period(Day.AddHours(9).AddSeconds(1), Day.AddHours(10))));
            Assert.Equal(1, Count(onServer + ReportsTests.Period(Day.AddHours(9), Day.AddHours(10).AddSeconds(-1))));
            Assert.Equal(0, Count(onServer + ReportsTests.Period(Day.AddDays(1), Day.AddDays(2))));
        }

        // The denials chart sums the licences denied per user, feature, hour or day (true denials only by default);
        // without features named it counts only features the server holds (a current licence shown in statistics).
        [Fact]
        public void DenialsChart_LicencesPerUserFeatureHourAndDay()
        {
            var server = StoredUsage.AddServer(Unique("chart"));
            string feature = Unique("acad");
            StoredUsage.AddFeature(server, feature, 2, Day);
            string ann = Unique("ann"), bob = Unique("bob");
            StoredDenials.Add(server, ann, feature, Day.AddHours(9), licenses: 2);
            StoredDenials.Add(server, ann, feature, Day.AddHours(9.5));
            StoredDenials.Add(server, bob, feature, Day.AddHours(11));
            StoredDenials.Add(server, bob, feature, Day.AddHours(11.5), falseDenial: true);
            StoredDenials.Add(server, bob, Unique("notheld"), Day.AddHours(12));
            string onServer = $"<PARAM name=\"server\">{server.Description}</PARAM>" + ReportsTests.Period(Day, Day.AddDays(1));

            var perUser = Chart(onServer, "User");
            Assert.Equal(3, perUser[ann]);
            Assert.Equal(1, perUser[bob]);
            Assert.Equal(2, perUser.Count);
            Assert.Equal(2, Chart(onServer + "<PARAM name=\"true_denials_only\">0</PARAM>", "User")[bob]);
            Assert.Equal(new long[] { 3, 1 }, Chart(onServer, "Hour").Values);
            Assert.Equal(new long[] { 4 }, Chart(onServer + $"<FEATURE name=\"{feature}\" server=\"{server.Description}\"/>", "Day").Values);
            Assert.Equal(4, Chart(onServer, "Feature")[feature]);
        }

        [Fact]
        public void DenialsChart_WithoutGroupBy_IsRefused()
        {
            var reply = RequestProcessor.ProcessGetDenialsChartRequest(Request("GET_USER_DENIALS_CHART_REQUEST",
                "<PARAMETERS>" + ReportsTests.Period(Day, Day.AddDays(1)) + "</PARAMETERS>"), new List<int>()).Result;

            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(reply));
            Assert.Equal("No Group-by value", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // Recent denials per feature of the servers asked (named in any case): denials from the start time up to the
        // recent start, and those since; a feature the server does not hold is not listed; a denial not classified
        // yet (an uploaded one) makes the feature pending.
        [Fact]
        public void RecentDenials_PerFeature_BeforeAndSinceTheRecentStart()
        {
            var server = StoredUsage.AddServer(Unique("rec"));
            string acad = Unique("acad"), maya = Unique("maya");
            StoredUsage.AddFeature(server, acad, 2, Day);
            var mayaLicence = StoredUsage.AddFeature(server, maya, 2, Day);
            string user = Unique("new");
            StoredDenials.Add(server, user, acad, Day.AddHours(9));
            StoredDenials.Add(server, user, acad, Day.AddDays(1).AddHours(9));
            StoredDenials.Add(server, user, acad, Day.AddDays(2).AddHours(10));
            StoredDenials.Add(server, user, acad, Day.AddDays(2).AddHours(11), falseDenial: true);
            StoredDenials.Add(server, user, maya, Day.AddDays(2).AddHours(10));
            StoredDenials.Add(server, user, Unique("notheld"), Day.AddHours(9));
            StoredDenials.Add(server, user, acad, Day.AddHours(-1));
            StoredDenials.Upload(mayaLicence, user, Day.AddDays(2).AddHours(12));

            var features = Xml(RequestProcessor.ProcessRecentLicensesDenialsRequest(Request("GET_RECENT_LICENSE_DENIALS_REQUEST",
                $"<PARAMETERS><PARAM name=\"server\">{server.Description.ToUpperInvariant()}</PARAM>" +
                $"<PARAM name=\"start_time\">{ReportsTests.Date(Day)}</PARAM><PARAM name=\"recent_start_time\">{ReportsTests.Date(Day.AddDays(2))}</PARAM>" +
                "</PARAMETERS>"), false, new List<int>()))
                .SelectNodes("/ULM/FEATURES/FEATURE").Cast<XmlElement>().ToDictionary(f => f.GetAttribute("name"));

            Assert.Equal(new[] { acad, maya }.OrderBy(n => n), features.Keys.OrderBy(n => n));
            Assert.Equal(("2", "1", "False"), (features[acad].GetAttribute("num_of_denials"), features[acad].GetAttribute("num_of_recent_denials"), features[acad].GetAttribute("is_pending")));
            Assert.Equal(("0", "2", "True"), (features[maya].GetAttribute("num_of_denials"), features[maya].GetAttribute("num_of_recent_denials"), features[maya].GetAttribute("is_pending")));
        }

        private int Count(string parameters, params int[] deniedServers)
            => int.Parse(Denials(parameters, deniedServers).SelectSingleNode("/ULM/TOTAL").InnerText);

        private Dictionary<string, long> Chart(string parameters, string groupBy)
        {
            var reply = Xml(RequestProcessor.ProcessGetDenialsChartRequest(Request("GET_USER_DENIALS_CHART_REQUEST",
                $"<PARAMETERS>{parameters}<PARAM name=\"group_by\">{groupBy}</PARAM></PARAMETERS>"), new List<int>()).Result);
            return reply.SelectNodes("/ULM/POINTS/POINT").Cast<XmlElement>().ToDictionary(p => p.GetAttribute("name"), p => long.Parse(p.GetAttribute("value")));
        }

        private XmlDocument Denials(string parameters, params int[] deniedServers)
            => Xml(RequestProcessor.ProcessDenialsRequest(Request("DENIALS_REQUEST", $"<PARAMETERS>{parameters}</PARAMETERS>" + ReportsTests.Page),
                false, deniedServers.ToList()));

        // A user added on the users page and put into a new group of the groups page: that group becomes the user's
        // default group.
        private (string user, string group) UserInGroup()
        {
            string user = Unique("grp"), group = Unique("team");
            LoginTests.AddUser(user, "Pw#45678");
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddGroup2Request(Request("ADD_GROUP2_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_name\">{group}</PARAM></PARAMETERS>"), null, false)));
            string userId = Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{user}'").Trim();
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}'").Trim();
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddUsersToGroup(Request("ADD_USERS_TO_GROUP_REQUEST",
                $"<GROUPID>{groupId}</GROUPID><USERS><USERID>{userId}</USERID></USERS>"), null, false)));
            Assert.Equal(groupId, Server.Sql($"SELECT DEFAULT_GROUP_ID FROM jalderen_users WHERE ID={userId}").Trim());
            return (user, group);
        }
    }

    // Denials stored as LMHandler stores the denials a licence server's log reports (a plug-in's LogAction DENIED
    // -> CompletionDenial -> DenialPersistenceHandler, which finds or adds the user -> DenialRepository.Add).
    internal static class StoredDenials
    {
        private const string Customer = "none";
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(typeof(StoredDenials));

        public static Denial Add(LicenseServer server, string user, string feature, DateTime timeUtc, bool falseDenial = false,
            int licenses = 1, DenialCategory category = DenialCategory.Licensing, string message = "Licensed number of users already reached.",
            string workstation = "ws1")
        {
            var action = new LogAction
            {
                ActionType = LogAction.DENIED, ActionTimeUtc = timeUtc, FeatureName = feature, FeatureVersion = "1.0", Vendor = StoredUsage.Vendor,
                UserName = user, WorkstationName = workstation, NumOfLicenses = licenses, DenialErrorMsg = message, DenialMajorErr = -4,
                DenialMinorErr = 342, DenialCategory = category, IsFalseDenial = falseDenial ? '1' : '0', SeriesNo = LogAction.CreateSeriesNo(),
            };
            var item = new CompletionDenial(action, falseDenial ? DenialStatus.FalseDenial : DenialStatus.TrueDenial);
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var transaction = session.BeginTransaction())
            {
                var denial = new DenialPersistenceHandler(Customer, Log, item, server.LMHosts[0], server).CreatePersistenceObject(session);
                new DenialRepository(Customer).Add(session, denial, new List<License>());
                transaction.Commit();
                return denial;
            }
        }

        // An uploaded denial, as the logs uploader's AddLicenseUsage stores it (UploaderSessionBuilder.BuildDenials ->
        // UploaderDenialPersistenceHandler.HandleDenial -> DenialRepository.Add): not classified yet (no status).
        public static Denial Upload(License license, string user, DateTime timeUtc)
        {
            var denial = new UploaderSessionBuilder(Log, Customer, new LicenseRepository(Customer).GetById(license.ID, false)).BuildDenials(new List<BravaTia.Server.Services.DataContracts.DenialForUpload>
            {
                new BravaTia.Server.Services.DataContracts.DenialForUpload { UserName = user, DenialTime = timeUtc, WorkstationName = "ws1", NumOfLicenses = 1, ErrorMsg = "Licensed number of users already reached." },
            }, DateTime.UtcNow).Single();
            using (var session = SessionProducer.Instance.OpenSession(Customer))
            using (var transaction = session.BeginTransaction())
            {
                new UploaderDenialPersistenceHandler(Customer, Log, denial).HandleDenial(session);
                new DenialRepository(Customer).Add(session, denial, new List<License> { license });
                transaction.Commit();
                return denial;
            }
        }
    }
}
