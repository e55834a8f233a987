using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.TokenFlex;
using BravaTia.Server.Services;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.Implementations;
using BravaTia.Server.VO;
using BravaTia.Server.VO.TokenFlex;
using BravaTia.Shared.Public.Enums;
using Xunit;
using static Server.Tests.VoRequestsTests;

namespace Server.Tests
{
    // Report requests and replies of the UI protocol (XmlAnalyzer parses, XMLBuilder answers) for
    // the licence, project, denial, option-file and user messages. No database, no licence.
    public class ReportMessagesTests
    {
        [Fact]
        public void LicenseNotInUse_FiltersParsed_UnlimitedShownInReply()
        {
            var analyzer = Analyzer("LICENSE_NOT_IN_USE",
                "<PARAMETERS><PARAM name=\"server\">lm1</PARAM><PARAM name=\"vendor\">adskflex</PARAM>" +
                "<PARAM name=\"start_time\">2024,3,1,0,0,0</PARAM><LICENSE_TYPE>Nodelocked</LICENSE_TYPE>" +
                "<ADDITIONAL_KEY> k1 </ADDITIONAL_KEY><ADDITIONAL_KEY> </ADDITIONAL_KEY></PARAMETERS>", "Europe/Berlin");

            LicenseNotInUseRequest request = analyzer.GetLicenseNotInUseRequest();

            Assert.Equal("lm1", request.ServerName);
            Assert.Equal("adskflex", request.Vendor);
            Assert.Equal(new DateTime(2024, 2, 29, 23, 0, 0), request.StartTimeUTC);
            Assert.True(request.EndTimeUTC > DateTime.UtcNow.AddMinutes(-5));
            Assert.Equal(LicenseTypes.NodeLocked, Assert.Single(request.LicenseTypes));
            Assert.Equal(new[] { "k1" }, request.AdditionalKey);

            var reply = Load(XMLBuilder.BuildLicenseNotInUseMessage(new List<LicenseNotInUseResponse>
            {
                new LicenseNotInUseResponse { FeatureName = "acad", Total = " -99 ", Version = "1.0", VendorName = "adskflex", ServerName = "lm1", LicenseType = "Floating" },
                new LicenseNotInUseResponse { FeatureName = "inv", Total = "4", LicenseType = "NodeLocked", AdditionalKey = "k1" },
            }, false, 2));

            Assert.Equal("2", reply.SelectSingleNode("/ULM/MESSAGE/TOTAL").InnerText);
            var features = reply.SelectNodes("/ULM/FEATURES/FEATURE").Cast<XmlElement>().ToList();
            Assert.Equal("Unlimited", features[0].GetAttribute("quantity"));
            Assert.Equal("Floating", features[0].GetAttribute("license_type"));
            Assert.Equal("", features[0].GetAttribute("additional_key"));
            Assert.Equal("4", features[1].GetAttribute("quantity"));
            Assert.Equal("k1", features[1].GetAttribute("additional_key"));
        }

        [Fact]
        public void LicenseNotInUse_ExportHasNoTotal()
        {
            var reply = Load(XMLBuilder.BuildLicenseNotInUseMessage(new List<LicenseNotInUseResponse>(), true, 7));

            Assert.Null(reply.SelectSingleNode("/ULM/MESSAGE/TOTAL"));
            Assert.NotNull(reply.SelectSingleNode("/ULM/FEATURES"));
        }

        [Fact]
        public void AuditRequests_DetailKeepsNulls_SummaryUsesEmptyStrings()
        {
            var body = "<PARAMETERS><PARAM name=\"feature\">acad</PARAM></PARAMETERS>";

            LicenseAuditRequest detail = Analyzer("LICENSE_AUDIT", body).GetLicenseAuditRequest();
            LicenseAuditRequest summary = Analyzer("LICENSE_SUMMARY_AUDIT", body).GetSummaryAuditRequest();

            Assert.Equal("acad", detail.FeatureName);
            Assert.Null(detail.ServerName);
            Assert.Null(detail.Vendor);
            Assert.Equal(SqlDateTime.MinValue.Value, detail.StartTimeUTC);

            Assert.Equal("acad", summary.FeatureName);
            Assert.Equal("", summary.ServerName);
            Assert.Equal("", summary.Vendor);
            Assert.Equal(SqlDateTime.MinValue.Value, summary.StartTimeUTC);
            Assert.Null(Analyzer("LICENSE_AUDIT", body).GetSummaryAuditRequest());
        }

        [Fact]
        public void LicenseUtilization_RequestAndReply()
        {
            var analyzer = Analyzer("LICENSE_UTIL",
                "<PARAMETERS><FEATURE server=\"lm1\" vendor=\"v\" feature=\"acad\" version=\"1.0\"/>" +
                "<PARAM name=\"start_time\">2024,1,1,0,0,0</PARAM><PARAM name=\"end_time\">2024,1,8,0,0,0</PARAM>" +
                "<PARAM name=\"ignore_weekends\">true</PARAM></PARAMETERS>");

            LicenseUtilizationRequest request = analyzer.GetLicenseUtilizationRequest();

            var feature = Assert.Single(request.Features);
            Assert.Equal("acad", feature.Feature);
            Assert.Equal(new DateTime(2024, 1, 8), request.EndTimeUTC);
            Assert.True(request.IgnoreWeekends);
            Assert.False(request.ConsiderWorkingHoursOnly);

            var response = new LicenseUtilizationResponse
            {
                TotalNumberOfLicenses = 5,
                Utilizations = new Dictionary<int, UtilizationLevels>
                {
                    { 2, new UtilizationLevels { NonAggregatedLevel = 10, AggregatedLevel = 10 } },
                    { 1, new UtilizationLevels { NonAggregatedLevel = 30.456, AggregatedLevel = 40.456 } },
                },
                Totals = new List<DateLevel>
                {
                    new DateLevel { Date = new BravaTia.Shared.VO.SlimDateTime(new DateTime(2024, 1, 1), null), Level = 5 },
                    new DateLevel { Date = new BravaTia.Shared.VO.SlimDateTime(new DateTime(2024, 1, 3), null), Level = 7 },
                    new DateLevel { Date = new BravaTia.Shared.VO.SlimDateTime(new DateTime(2024, 1, 8), null), Level = 7 },
                }
            };
            var reply = Load(XMLBuilder.BuildLicenseUtilizationMessage(response, analyzer.ReqHeader));

            Assert.Equal("5", ((XmlElement)reply.SelectSingleNode("//UTILIZATIONS")).GetAttribute("total_num_of_licenses"));
            var levels = reply.SelectNodes("//UTILIZATION").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "1", "2" }, levels.Select(l => l.GetAttribute("num_of_licenses")));
            Assert.Equal("30.46", levels[0].GetAttribute("usage_percentage"));
            Assert.Equal("40.46", levels[0].GetAttribute("usage_percentage_aggr"));
            var totals = reply.SelectNodes("//TOTALS/TOTAL").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "5", "7" }, totals.Select(t => t.GetAttribute("num_of_licenses")));
        }

        // A borrowed licence whose licence manager gave no start time (LmStartTimeUTC unset): its own start is shown.
        [Fact]
        public void ActiveProducts_WithoutTheLmStartTimeUseTheLicencesOwn()
        {
            var analyzer = Analyzer("ACTIVE_PRODUCTS2_REQUEST", "<PAGING start_record=\"0\" page_size=\"20\"/>");
            var reply = Load(XMLBuilder.BuildActiveProductsInfo2Message(new List<CurrentlyConsumedLicense>
            {
                new CurrentlyConsumedLicense { FeatureName = "acad", UserName = "alice", StartTimeUTC = new DateTime(2024, 5, 13, 9, 30, 0), Borrowed = 1, LingerTime = 90 }
            }, 1, analyzer.ReqHeader, false, false, null, analyzer.Paging));

            var product = (XmlElement)reply.SelectSingleNode("//PRODUCT");
            Assert.Equal("2024-05-13 09:30:00", product.GetAttribute("start_time"));
            Assert.Equal("2024-05-13 09:31:30", product.GetAttribute("linger_due"));
        }

        [Fact]
        public void RecentDenials_TrueDenialsByDefault_CountsInReply()
        {
            RecentLicensesDenialsRequest request = Analyzer("GET_RECENT_LICENSES_AND_DENIALS_REQUEST",
                "<PARAMETERS><PARAM name=\"server\">lm1</PARAM><PARAM name=\"server\">lm2</PARAM>" +
                "<PARAM name=\"recent_start_time\">2024,5,1,0,0,0</PARAM><CATEGORY>Licensing</CATEGORY></PARAMETERS>")
                .GetRecentLicensesDenialsRequest();

            Assert.Equal(new[] { "lm1", "lm2" }, request.Servers);
            Assert.Null(request.StartTimeUTC);
            Assert.Equal(new DateTime(2024, 5, 1), request.RecentStartTimeUTC);
            Assert.True(request.GetTrueDenialsOnly);
            Assert.Equal(DenialCategory.Licensing, Assert.Single(request.DenialCategories));

            var allDenials = Analyzer("GET_RECENT_LICENSES_AND_DENIALS_REQUEST",
                "<PARAMETERS><PARAM name=\"true_denials_only\">0</PARAM></PARAMETERS>").GetRecentLicensesDenialsRequest();
            Assert.False(allDenials.GetTrueDenialsOnly);

            var reply = Load(XMLBuilder.BuildRecentLicensesDenialMessage(new List<RecentLicensesDenialsResponse>
            {
                new RecentLicensesDenialsResponse { FeatureName = "acad", NumberOfDenials = 3, NumberOfRecentDenials = 1, IsPending = true }
            }));
            var feature = (XmlElement)reply.SelectSingleNode("/ULM/FEATURES/FEATURE");
            Assert.Equal("3", feature.GetAttribute("num_of_denials"));
            Assert.Equal("1", feature.GetAttribute("num_of_recent_denials"));
            Assert.Equal("True", feature.GetAttribute("is_pending"));
        }

        [Fact]
        public void ProjectLevels_OpenRangeByDefault_UnusedProjectsLeftOut()
        {
            var analyzer = Analyzer("GetProjectLevels",
                "<PARAMETERS><FEATURE name=\"acad\" server=\" lm1 \"/><FEATURE name=\" \"/>" +
                "<PARAM name=\"projectid\">4</PARAM><PARAM name=\"projectid\">9</PARAM></PARAMETERS>");

            ProjectLevelsRequest request = analyzer.GetProjectLevelsRequest();

            var feature = Assert.Single(request.Features);
            Assert.Equal("lm1", feature.Server);
            Assert.Equal("", feature.Version);
            Assert.Equal("", request.ServerName);
            Assert.Equal(SqlDateTime.MinValue.Value, request.StartTimeUTC);
            Assert.Equal(SqlDateTime.MaxValue.Value, request.EndTimeUTC);
            Assert.Equal(new[] { 4, 9 }, request.ProjectIDS);

            var reply = Load(XMLBuilder.BuildProjectLevelsMessage(new List<ProjectLevel>
            {
                new ProjectLevel { ProjectID = 4, ProjectName = "Bridge", UsageLevel = 3.14159 },
                new ProjectLevel { ProjectID = 0, ProjectName = " ", UsageLevel = 2 },
                new ProjectLevel { ProjectID = 9, ProjectName = "Idle", UsageLevel = 0 },
            }, analyzer.ReqHeader));
            var projects = reply.SelectNodes("//PROJECTS/PROJECT").Cast<XmlElement>().ToList();
            Assert.Equal(new[] { "Bridge", "NO PROJECT" }, projects.Select(p => p.GetAttribute("name")));
            Assert.Equal("3.14", projects[0].GetAttribute("usagetime_invariant"));
        }

        [Fact]
        public void ProjectUsers_IdOnlyWhenSent()
        {
            Assert.Equal(12, Analyzer("GET_USERS_PER_PROJECT", "<PARAMETERS><PARAM name=\"project_id\">12</PARAM></PARAMETERS>").GetProjectUsersRequest().ProjectID);
            Assert.Null(Analyzer("GET_USERS_PER_PROJECT", "<PARAMETERS><PARAM name=\"project_id\"> </PARAM></PARAMETERS>").GetProjectUsersRequest().ProjectID);
        }

        [Fact]
        public void UpdateFeatureDetails_SentContainersOnly_UnknownKeywordIsAnError()
        {
            UpdateFeatureDetailsRequest request = Analyzer("REQ_UPDATE_FEATURE_DETAILS",
                "<FEATURE name=\"acad\" keyword_name=\"asset_info\" keyword_value=\" A1 \" old_keyword_value=\"A0\"/><OPTFILE id=\"3\"/>" +
                "<PERFEATURE_PERMISSIONS><PERFEATURE_PERMISSION permission_name=\"MAX_BORROW_HOURS\" value=\"8\"/></PERFEATURE_PERMISSIONS>" +
                "<PERUSER_PERMISSIONS><PERUSER_PERMISSION id=\"5\" reserved=\"x\" included=\"1\" excluded=\"0\" borrow_included=\"0\" borrow_excluded=\"0\" max=\"2\"/></PERUSER_PERMISSIONS>" +
                "<PERHOST_PERMISSIONS/>").GetUpdateFeatureDetailsRequest();

            Assert.Null(request.Error);
            Assert.Equal("acad", request.Feature.FeatureName);
            Assert.Equal("asset_info", request.Feature.KeywordName);
            Assert.Equal("A1", request.Feature.KeywordValue);
            Assert.Equal("A0", request.OldKeywordValue);
            Assert.Equal(3, request.OptFileID);
            Assert.Single(request.PerFeaturePermissions);
            var user = Assert.Single(request.PerUserPermissions);
            Assert.Equal(-1, user.Reserved);
            Assert.Equal(2, user.Max);
            Assert.Empty(request.PerHostPermissions);
            Assert.Null(request.PerGroupPermissions);

            var bad = Analyzer("REQ_UPDATE_FEATURE_DETAILS", "<FEATURE name=\"acad\" keyword_name=\"COLOR\" keyword_value=\"x\"/><OPTFILE id=\"3\"/>")
                .GetUpdateFeatureDetailsRequest();
            Assert.Equal("Unknown keyword COLOR", bad.Error);
            Assert.Equal(0, bad.OptFileID);
        }

        [Fact]
        public void PerFeatureData_NameAndOptionFile()
        {
            PerFeatureDataRequest request = Analyzer("REQ_PERFEATURE_DATA", "<FEATURE name=\"acad\"/><OPTFILE id=\"6\"/>").GetPerFeatureDataRequest();

            Assert.Equal("acad", request.Feature.FeatureName);
            Assert.Null(request.Feature.KeywordName);
            Assert.Equal(6, request.OptFileID);
            Assert.Null(request.Error);
        }

        [Fact]
        public void UpdatePolicyDetails_FirstValueWins_NologCollects_NullClears()
        {
            UpdatePolicyDetailsRequest request = Analyzer("REQ_UPDATE_POLICY_DETAILS",
                "<OPTFILE id=\"2\"/><TIMEOUTALL>3600</TIMEOUTALL><TIMEOUTALL>60</TIMEOUTALL>" +
                "<NOLOG>IN</NOLOG><NOLOG>OUT</NOLOG><REPORTLOG>null</REPORTLOG>").GetUpdatePolicyDetailsRequest();

            Assert.Equal(2, request.OptFileID);
            Assert.Equal(new[] { "3600" }, request.Policies["TIMEOUTALL"]);
            Assert.Equal(new[] { "IN", "OUT" }, request.Policies["NOLOG"]);
            Assert.Equal(new[] { "" }, request.Policies["REPORTLOG"]);
            Assert.False(request.Policies.ContainsKey("MESSAGE"));
        }

        [Fact]
        public void RemoveRequests_TakeTheSingleElementId()
        {
            Assert.Equal(8, Analyzer("REQ_DELETE_OPTFILE", "<OPTFILE id=\"8\"/>").GetRemoveOptFileRequest().OptFileID);
            Assert.Equal(-1, Analyzer("REQ_DELETE_OPTFILE", "<OPTFILE id=\" \"/>").GetRemoveOptFileRequest().OptFileID);
            Assert.Equal(5, Analyzer("REQ_DELETE_USER", "<USER id=\"5\"/>").GetRemoveUserRequest().ID);
            // Two USER elements: no user is picked by guess.
            Assert.Equal(-1, Analyzer("REQ_DELETE_USER", "<USER id=\"5\"/><USER id=\"6\"/>").GetRemoveUserRequest().ID);
            Assert.Equal(-1, Analyzer("REQ_DELETE_USER", "<USER id=\"x\"/>").GetRemoveUserRequest().ID);
            Assert.Equal(11, Analyzer("REQ_DELETE_HOST", "<HOST id=\"11\"/>").GetRemoveHostRequest().ID);
        }

        [Fact]
        public void UsersAndLicensesLists_Parsed()
        {
            UpdateMultipleUsersRequest users = Analyzer("ENABLE_OR_DISABLE_USERS",
                "<USERS action=\"disable\"><USER id=\"3\" name=\"bob\"/><USER name=\"noid\"/><USER id=\"4\"/></USERS>").GetEnableOrDisableUsersRequest();
            Assert.Equal("disable", users.Action);
            Assert.Equal(new[] { 3, 4 }, users.Users.Select(u => u.ID));
            Assert.Equal(new[] { "bob", null }, users.Users.Select(u => u.Name));

            UpdateLicensesShowListRequest show = Analyzer("UPDATE_LICENSES_SHOW_IN_STATISTICS",
                "<PARAMETERS><PARAM id=\"1\" show_in_statistics=\"true\"/><PARAM id=\"2\" show_in_statistics=\"false\"/>" +
                "<PARAM id=\"3\" show_in_statistics=\"maybe\"/></PARAMETERS>").GetUpdateLicensesShowListRequest();
            Assert.Equal(new[] { "1" }, show.ShowList);
            Assert.Equal(new[] { "2" }, show.DoNotShowList);

            var user = new BravaTia.Server.DAL.Domain.User { ID = 7, UserName = "ann" };
            var val = Assert.Single(UserVal.From(user));
            Assert.Equal(7, val.ID);
            Assert.Equal("ann", val.Name);
            Assert.Empty(UserVal.From(new BravaTia.Server.DAL.Domain.User()));
        }

        [Fact]
        public void VendorsAndWarnings_Replies()
        {
            ServerResponse filter = Analyzer("GET_VENDORS_LIST",
                "<PARAMETERS><PARAM name=\"server\">lm1</PARAM><PARAM name=\"active_only\">yes</PARAM></PARAMETERS>").GetVendorsListRequest();
            Assert.Equal("lm1", filter.ServerName);
            Assert.False(filter.IncludeFromEnabledServersOnly);

            var vendors = Load(XMLBuilder.BuildVendorsListMessage(new List<VendorResponse> { new VendorResponse("adskflex"), new VendorResponse("mlm") }));
            Assert.Equal(new[] { "adskflex", "mlm" }, vendors.SelectNodes("//Vendors/Vendor").Cast<XmlElement>().Select(v => v.GetAttribute("name")));

            var warnings = Load(XMLBuilder.BuildAlertResponseMessage(true, new List<SystemWarning> { new SystemWarning("Disk almost full") }));
            Assert.Equal("Disk almost full", ((XmlElement)warnings.SelectSingleNode("//WARNINGS/WARNING")).GetAttribute("name"));
        }

        [Fact]
        public void SimpleRequests_DefaultsWhenNotSent()
        {
            var before = DateTime.UtcNow.AddSeconds(-1);
            Assert.True(Analyzer("STATISTICS_2", "").GetStatisticsRequest2().RequestTimeUTC >= before);
            Assert.Equal(new DateTime(2024, 2, 2, 10, 0, 0), Analyzer("STATISTICS_2",
                "<PARAMETERS><PARAM name=\"request_time_utc\">2024,2,2,10,0,0</PARAM></PARAMETERS>").GetStatisticsRequest2().RequestTimeUTC);
            Assert.Equal("ws", Analyzer("WORKSTATIONS_LIST", "<PARAM type=\"prefix\">ws</PARAM>").GetWorkstationListRequest().Prefix);
            Assert.Null(Analyzer("USERS_LIST", "<PARAM type=\"prefix\">ws</PARAM>").GetWorkstationListRequest().Prefix);

            PackageLicensesRequest package = Analyzer("GET_PACKAGE_LICENSES",
                "<PARAMETERS><PARAM name=\"include_obsolete\">true</PARAM></PARAMETERS>").GetPackageLicensesRequest();
            Assert.Equal(-1, package.PackageID);
            Assert.True(package.IncludeObsolete);

            var manifest = new XmlAnalyzer("<ULM><MESSAGE type=\"GET_MANIFEST\"><PARAM type=\"agent_msi\">agent.msi</PARAM></MESSAGE></ULM>", "none", null);
            Assert.Equal("agent.msi", manifest.GetManifestRequest().MsiPackageName);
            Assert.Equal("", Analyzer("GET_MANIFEST", "").GetManifestRequest().MsiPackageName);
            Assert.True(Analyzer("REQ_FULL_OPTFILES_LIST", "<DISPLAY_DISABLED value=\"true\"/>").GetOptFilesListRequest().BShowDisabled);
            Assert.False(Analyzer("REQ_FULL_OPTFILES_LIST", "<DISPLAY_DISABLED value=\"1\"/>").GetOptFilesListRequest().BShowDisabled);
        }
    }

    // The sessions-sum algorithm behind usage charts, totals and utilization, and the working-time
    // calendar it applies.
    public class UsageLevelsTests
    {
        private static readonly DateTime Day = new DateTime(2024, 1, 10); // a Wednesday

        private static LicenseSession Session(int fromMinute, int toMinute, int licenses)
        {
            return new LicenseSession { StartTimeUTC = Day.AddHours(10).AddMinutes(fromMinute), EndTimeUTC = Day.AddHours(10).AddMinutes(toMinute), NumOfLicenses = licenses };
        }

        private static WorkingHours NineToFiveWeekdays(bool workdaysOnly)
        {
            var days = new List<JALDERENWeekDay>();
            foreach (DayOfWeek d in Enum.GetValues(typeof(DayOfWeek)))
            {
                bool work = d != DayOfWeek.Saturday && d != DayOfWeek.Sunday;
                days.Add(new JALDERENWeekDay { DayName = d.ToString(), FromHour = "09:00", ToHour = "17:00", IsWorkDay = work ? '1' : '0' });
            }
            return WorkingHours.Create(days, workdaysOnly);
        }

        [Fact]
        public void DateQuants_OnePointPerChange_EndingAtZero()
        {
            var levels = new UsageLevels(new[] { Session(0, 5, 2), Session(2, 7, 1) }).GetDateQuants();

            Assert.Equal(new[] { 0, 2, 5, 7 }, levels.Select(q => (int)(q.Date - Day.AddHours(10)).TotalMinutes));
            Assert.Equal(new[] { 2, 3, 1, 0 }, levels.Select(q => q.Quant));
        }

        [Fact]
        public void DateQuants_SameLevelAcrossTouchingSessions_IsOnePoint()
        {
            var levels = new UsageLevels(new[] { Session(0, 5, 1), Session(5, 9, 1) }).GetDateQuants();

            Assert.Equal(new[] { 1, 0 }, levels.Select(q => q.Quant));
            Assert.Equal(Day.AddHours(10).AddMinutes(9), levels.Last().Date);
        }

        [Fact]
        public void DateQuants_InTheClientZone()
        {
            var zone = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
            var levels = new UsageLevels(new[] { Session(0, 60, 1) }, null, zone).GetDateQuants();

            Assert.Equal(Day.AddHours(19), levels.First().Date);
        }

        [Fact]
        public void Aggregates_MaxMinAndTimeWeightedAverage()
        {
            // 10:00-10:30 two licenses, 10:30-11:30 one: hour 10 has max 2, min 1, avg 1.5.
            var sessions = new[]
            {
                new LicenseSession { StartTimeUTC = Day.AddHours(10), EndTimeUTC = Day.AddHours(10.5), NumOfLicenses = 1 },
                new LicenseSession { StartTimeUTC = Day.AddHours(10), EndTimeUTC = Day.AddHours(11.5), NumOfLicenses = 1 },
            };

            var hours = new UsageLevels(sessions, null, null, null, "dd/MM/yyyy HH:mm").GetAggregates(SeessionsAggregateResolution.Hours);

            Assert.Equal(new[] { Day.AddHours(10), Day.AddHours(11) }, hours.Select(h => h.PeriodUTC));
            Assert.Equal(2, hours[0].Max);
            Assert.Equal(1, hours[0].Min);
            Assert.Equal(1.5, hours[0].Avg, 6);
            Assert.Equal(1, hours[1].Max);
            Assert.Equal(1, hours[1].Min);

            var days = new UsageLevels(sessions).GetAggregates(SeessionsAggregateResolution.Days);
            Assert.Equal(Day, Assert.Single(days).PeriodUTC);
            Assert.Null(new UsageLevels(sessions).GetAggregates(SeessionsAggregateResolution.Real));
        }

        [Fact]
        public void WorkingHours_UsageOutsideWorkingTimeIsDropped()
        {
            // A session from Friday 16:00 to Monday 10:00 counts Friday 16-17 and Monday 9-10.
            var friday = new DateTime(2024, 1, 12);
            var session = new LicenseSession { StartTimeUTC = friday.AddHours(16), EndTimeUTC = friday.AddDays(3).AddHours(10), NumOfLicenses = 1 };

            var levels = new UsageLevels(new[] { session }, NineToFiveWeekdays(false)).GetDateQuants();

            Assert.Equal(new[] { friday.AddHours(16), friday.AddHours(17), friday.AddDays(3).AddHours(9), friday.AddDays(3).AddHours(10) },
                levels.Select(l => l.Date));
            Assert.Equal(new[] { 1, 0, 1, 0 }, levels.Select(l => l.Quant));
        }

        [Fact]
        public void WorkingHours_CountOnlyWorkingTime()
        {
            var friday = new DateTime(2024, 1, 12);

            Assert.Equal(2, NineToFiveWeekdays(false).TotalHoursBetweenDates(friday.AddHours(15), friday.AddDays(3).AddHours(1)), 6);
            // Weekdays only: the whole of Friday after 15:00, nothing at the weekend, Monday to 01:00.
            Assert.Equal(10, NineToFiveWeekdays(true).TotalHoursBetweenDates(friday.AddHours(15), friday.AddDays(3).AddHours(1)), 6);
            Assert.Equal(0, NineToFiveWeekdays(true).TotalHoursBetweenDates(friday.AddDays(1), friday.AddDays(2)));
            Assert.False(NineToFiveWeekdays(false).IsWorkingTime(friday.AddHours(8)));
            Assert.True(NineToFiveWeekdays(false).IsWorkingTime(friday.AddHours(9)));
        }

        [Fact]
        public void OpenSessionFromTheQuery_KeepsMinValueAsTheOpenMark()
        {
            var open = new LicenseSession { StartTime = Day, EndTime = null };

            Assert.Equal(Day, open.StartTimeUTC);
            Assert.Equal(DateTime.MinValue, open.EndTimeUTC);
            Assert.Null(open.EndTime);
        }
    }

    // Nightly TokenFlex computation keys, router monitoring status, and the admin WCF API
    // pipeline as called without a database.
    public class ServicesTests
    {
        [Fact]
        public void TokenFlexSessions_GroupPerUserAndFamily_UnassignedDropped()
        {
            var cad = new TFlexFamily { ID = 1, FamilyName = "CAD", IsUnassigned = '0' };
            var cadAgain = new TFlexFamily { ID = 1, FamilyName = "CAD", IsUnassigned = '0' };
            var unassigned = new TFlexFamily { ID = 2, FamilyName = "?", IsUnassigned = '1' };
            var sessions = new List<SessionForTFlexComputations>
            {
                new SessionForTFlexComputations { SessionID = 1, UserID = 5, Feature = "acad" },
                new SessionForTFlexComputations { SessionID = 2, UserID = 5, Feature = "acadlt" },
                new SessionForTFlexComputations { SessionID = 3, UserID = 6, Feature = "acad" },
                new SessionForTFlexComputations { SessionID = 4, UserID = 6, Feature = "other" },
                new SessionForTFlexComputations { SessionID = 5, UserID = 6, Feature = "unmapped" },
            };
            var families = new Dictionary<string, TFlexFamily> { { "acad", cad }, { "acadlt", cadAgain }, { "other", unassigned } };

            var groups = new TokenFlexLogic("none").MapSessionsToFamiliesAndGroup(sessions, families).ToList();

            Assert.Equal(2, groups.Count);
            Assert.Equal(new[] { 1, 2 }, groups.Single(g => g.Key.UserID == 5).Select(s => s.SessionID));
            Assert.Equal(new[] { 3 }, groups.Single(g => g.Key.UserID == 6).Select(s => s.SessionID));

            // The reference records are looked up by (user, family) with new key objects.
            var references = new Dictionary<TokenFlexUserFamily, string> { { new TokenFlexUserFamily { UserID = 5, Family = cad }, "ref" } };
            Assert.True(references.ContainsKey(new TokenFlexUserFamily { UserID = 5, Family = cadAgain }));
            Assert.False(references.ContainsKey(new TokenFlexUserFamily { UserID = 6, Family = cad }));
        }

        [Fact]
        public void TokenFlexServers_ReadyOnlyAfterTheirLocalDayEnded()
        {
            var date = new DateTime(2024, 3, 10);
            var utc = TimeZoneInfo.Utc;
            var logic = new TokenFlexLogic("none");

            Assert.True(logic.AllEnabledServersHaveData(new List<TokenFlexLicenseServer>
            {
                new TokenFlexLicenseServer { Enabled = true, TimeZone = utc, RecentSuccessfulQueryDateUTC = date.AddDays(1).AddMinutes(5) },
                new TokenFlexLicenseServer { Enabled = false, TimeZone = utc, RecentSuccessfulQueryDateUTC = null },
            }, date));
            Assert.False(logic.AllEnabledServersHaveData(new List<TokenFlexLicenseServer>
            {
                new TokenFlexLicenseServer { Enabled = true, TimeZone = utc, RecentSuccessfulQueryDateUTC = date.AddHours(20) },
            }, date));
        }

        [Theory]
        [InlineData(false, RouterStatus.Active, RouterStatus.Blocked)]
        [InlineData(true, RouterStatus.Disabled, RouterStatus.Blocked)]
        [InlineData(true, RouterStatus.Active, RouterStatus.Pass)]
        [InlineData(true, RouterStatus.OK, RouterStatus.Pass)]
        [InlineData(true, RouterStatus.ActiveWithErrors, RouterStatus.Fail)]
        [InlineData(true, RouterStatus.Disconnected, RouterStatus.Fail)]
        [InlineData(true, null, RouterStatus.Fail)]
        public void RouterMonitoring_SummaryStatus(bool enabled, RouterStatus? state, RouterStatus expected)
        {
            Assert.Equal(expected, RouterMonitoringDetails.Summarize(enabled, state));
        }

        [Fact]
        public void NnuRows_ExportAndDurationText()
        {
            IExportableCheck(new GetNNUUsageResponse { Usages = new List<NNUUsage> { new NNUUsage { UserName = "bob", Usage = 93784 } } });
            Assert.Equal("1 days 02:03:04", new NNUUsage { Usage = 93784 }.UsageInDateFormat);
            Assert.Equal("00:05:00", new TokenFlexAggregatedUsage { ConsumptionTime = 300 }.ConsumptionTimeInDateFormat);
        }

        private static void IExportableCheck(GetNNUUsageResponse response)
        {
            var rows = ((BravaTia.Server.Logic.Export.IExportable<NNUUsage>)response).Export();
            Assert.Equal("bob", Assert.Single(rows).UserName);
            Assert.Null(((BravaTia.Server.Logic.Export.IExportable<NNUUsage>)new GetNNUUsageResponse()).Export());
        }

        [Fact]
        public void AdminApi_WithoutItsDatabase_AnswersItsOwnResponseTypeWithAnError()
        {
            var api = new AdminAPI();

            // One handler argument, and handlers with context arguments (deny list; session and ACL).
            RouterGroupsResponse groups = api.GetRouterGroups(new RouterGroupsRequest());
            GetNNUVendorsResponse vendors = api.GetNNUVendors(new BaseRequest());
            BaseResponse approve = api.ApproveLicenseServer(new ApproveLicenseServerRequest());

            Assert.NotNull(groups.Error);
            Assert.Null(groups.RouterGroups);
            Assert.NotNull(vendors.Error);
            Assert.NotNull(approve.Error);
        }
    }

    [CollectionDefinition("WCF hosts", DisableParallelization = true)]
    public class WcfHostsCollection
    {
    }

    // The three WCF hosts as SeltaNo.Start opens them, on the ports the "none" customer's
    // configuration holds. The configuration is read from an in-memory store; there is no
    // database, so the operations answer the way they do when the database fails.
    [Collection("WCF hosts")]
    public class WcfHostsTests : IDisposable
    {
        private static readonly FieldInfo MapField = typeof(CustomerMapper).GetField("_map", BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly FieldInfo ConfigField = typeof(CustomerMapper).GetField("_config", BindingFlags.NonPublic | BindingFlags.Instance);
        private readonly object _savedMap;
        private readonly int _port = TestPorts.FreePort();

        public WcfHostsTests()
        {
            _savedMap = MapField.GetValue(null);
            var none = (CustomerMapper)FormatterServices.GetUninitializedObject(typeof(CustomerMapper));
            ConfigField.SetValue(none, new ConfigService("none", new MemoryConfigRepository(
                ("router_service_port", _port.ToString()), ("router_port_secured", "false"),
                ("api_service_port", _port.ToString()), ("api_port_secured", "false"), ("use_acl", "false"))));
            MapField.SetValue(null, new Dictionary<string, CustomerMapper> { { "none", none } });
        }

        public void Dispose()
        {
            MapField.SetValue(null, _savedMap);
        }

        [Fact]
        public void RouterService_AnswersSoapCalls_OnTheRouterPort()
        {
            var service = new RouterService();
            service.Start();
            try
            {
                // The SOAP 1.1 call a router makes: the contract's namespace names the action and
                // the body. (Test is the contract's probe call; the other calls need the database.)
                const string envelope =
                    "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                    "<Test xmlns=\"BravaTia.Server.Services\"><client>rt1</client></Test></s:Body></s:Envelope>";

                XmlDocument reply;
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                    client.Headers["SOAPAction"] = "\"BravaTia.Server.Services/IRouterAPI/Test\"";
                    reply = new XmlDocument();
                    reply.LoadXml(client.UploadString($"http://localhost:{_port}/RouterAPI", envelope));
                }

                Assert.Equal("rt1", reply.GetElementsByTagName("TestResult")[0].InnerText);
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void AdminAndSubscriptionServices_ShareTheApiPort_OverWebHttp()
        {
            var admin = new UIService();
            var subscription = new SubscriptionService();
            admin.Start();
            subscription.Start();
            try
            {
                const string request = "<BaseRequest xmlns=\"http://schemas.datacontract.org/2004/07/BravaTia.Server.Services.DataContracts\"/>";

                var adminDoc = Post($"http://localhost:{_port}/AdminAPI/CheckStrongPasswordOn", request);
                Assert.Equal("ResultResponse", adminDoc.DocumentElement.LocalName);
                Assert.NotEmpty(adminDoc.GetElementsByTagName("Code")[0].InnerText);

                var subscriptionDoc = Post($"http://localhost:{_port}/SubscriptionAPI/GetSubscriptionUtilization", request);
                Assert.Equal("SubscriptionUtilizationResponse", subscriptionDoc.DocumentElement.LocalName);
                Assert.NotEmpty(subscriptionDoc.GetElementsByTagName("Code")[0].InnerText);
            }
            finally
            {
                subscription.Stop();
                admin.Stop();
            }
        }

        private static XmlDocument Post(string url, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/xml";
                var doc = new XmlDocument();
                doc.LoadXml(client.UploadString(url, body));
                return doc;
            }
        }

        // The configuration store of the tests: settings by name, read-only.
        private sealed class MemoryConfigRepository : IConfigRepository
        {
            private readonly List<Config> _items;

            public MemoryConfigRepository(params (string Name, string Value)[] items)
            {
                _items = items.Select((item, i) => new Config { ID = i + 1, ConfigName = item.Name, ConfigVal = item.Value }).ToList();
            }

            public void Add(Config config) => _items.Add(config);
            public Config GetByID(int configID) => _items.FirstOrDefault(c => c.ID == configID);
            public Config GetByName(string configName) => _items.FirstOrDefault(c => c.ConfigName == configName);
            public IList<Config> GetAll() => _items.ToList();
            public void Update(Config config, NHibernate.ISession session) { }
            public IList<Config> GetByCategory(BravaTia.Shared.Enums.ConfigurationCategory cat) => _items.Where(c => c.ConfigCategory == cat).ToList();
            public IList<Config> GetByNames(List<string> configNames) => _items.Where(c => configNames.Contains(c.ConfigName)).ToList();
        }
    }
}
