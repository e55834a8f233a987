/*
 * These tests build UI protocol messages as XML strings, feed them to XmlAnalyzer and check the
 * request objects its Get...Request methods return. They also pass value objects to XMLBuilder and
 * read the replies back through XPath. Analyzer wraps each body in a ULM envelope whose MESSAGE
 * element carries the type and a timezone, so each test chooses which parser applies and in which
 * zone local times are read. Feature supplies one FeatureStatistics row that the licence-reply and
 * checkout-policy tests change field by field. No state is shared between tests.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.Enums;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using Xunit;
using MessageTypes = BravaTia.Shared.Enums.MessageTypes;

namespace Server.Tests
{
    // Request objects (VO) as the UI protocol parses them (XmlAnalyzer) and the replies built
    // from them (XMLBuilder). No database and no licence are needed.
    public class VoRequestsTests
    {
        /// <summary>
        /// MESSAGE type decides what the Get...Request methods will parse, and timezone is the zone
        /// in which start_time and end_time are read before conversion to UTC. The body is a
        /// sibling of MESSAGE, not a child. With the default "UTC", times come back unshifted.
        /// </summary>
        internal static XmlAnalyzer Analyzer(string type, string body, string timezone = "UTC")
        {
            return new XmlAnalyzer($"<ULM><MESSAGE type=\"{type}\" timezone=\"{timezone}\"/>{body}</ULM>", "none", null);
        }

        /// <summary>
        /// LoadXml throws on malformed XML, so a reply that is not well formed fails the test here
        /// rather than at an assertion.
        /// </summary>
        internal static XmlDocument Load(string xml)
        {
            var doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void DenialsRequest_FiltersAndTimesFromTheUserZone()
        {
            // The body repeats username and group to show that repeated PARAMs collect into lists.
            // It also adds blank entries, a group of " " and a FEATURE named " ", which the
            // asserts expect to be dropped. error_search is padded to show trimming.
            var analyzer = Analyzer("GET_DENIALS_REQUEST",
                "<PARAMETERS><PARAM name=\"username\">bob</PARAM><PARAM name=\"username\">ann</PARAM>" +
                "<PARAM name=\"workstation\">ws1</PARAM><PARAM name=\"group\">7</PARAM><PARAM name=\"group\"> </PARAM>" +
                "<PARAM name=\"server\">lm1</PARAM><PARAM name=\"vendor\">adskflex</PARAM>" +
                "<PARAM name=\"start_time\">2024,1,15,10,0,0</PARAM><PARAM name=\"error_search\"> -4 </PARAM>" +
                "<FEATURE name=\"acad\" version=\"1.0\" license_type=\"floating\" server=\"lm1\"/><FEATURE name=\" \"/>" +
                "<CATEGORY>Licensing</CATEGORY><LICENSE_TYPE>Nodelocked</LICENSE_TYPE><ADDITIONAL_KEY> k1 </ADDITIONAL_KEY></PARAMETERS>",
                "Europe/Berlin");

            DenialsRequest request = analyzer.GetDenialsRequest();

            Assert.Equal(new[] { "bob", "ann" }, request.UserNames);
            Assert.Equal(new[] { "ws1" }, request.Workstations);
            Assert.Equal(new[] { 7 }, request.GroupIDS);
            Assert.Equal("lm1", request.ServerName);
            Assert.Equal("adskflex", request.Vendor);
            // Berlin is UTC+1 in January; no end time means no upper bound.
            Assert.Equal(new DateTime(2024, 1, 15, 9, 0, 0), request.StartTimeUTC);
            Assert.Null(request.EndTimeUTC);
            // SearchByError stays text but is trimmed: " -4 " becomes "-4".
            Assert.Equal("-4", request.SearchByError);
            // Only the acad FEATURE survives and the blank-named one is skipped. license_type
            // "floating" maps to LicenseTypes.Floating despite its case, and Vendor stays null
            // because the FEATURE has no vendor attribute.
            var feature = Assert.Single(request.Features);
            Assert.Equal("acad", feature.Feature);
            Assert.Equal(LicenseTypes.Floating, feature.LicenseType);
            Assert.Null(feature.Vendor);
            Assert.Equal(DenialCategory.Licensing, Assert.Single(request.DenialCategories));
            Assert.Equal(LicenseTypes.Nodelocked, Assert.Single(request.LicenseTypes));
            // ADDITIONAL_KEY is trimmed in the same way, " k1 " to "k1".
            Assert.Equal(new[] { "k1" }, request.AdditionalKey);
            // The flag is true here although no true_denials_only PARAM was sent; the theory below
            // shows that "0" turns it off.
            Assert.True(request.GetTrueDenialsOnly);
        }

        /// <summary>
        /// Only the exact text "1" turns the flag on, so "true" sent as a word gives false.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("true", false)]
        [InlineData("0", false)]
        public void DenialsRequest_OnlyOneKeepsTrueDenials(string value, bool expected)
        {
            var analyzer = Analyzer("GET_DENIALS_REQUEST", $"<PARAMETERS><PARAM name=\"true_denials_only\">{value}</PARAM></PARAMETERS>");
            Assert.Equal(expected, analyzer.GetDenialsRequest().GetTrueDenialsOnly);
        }

        [Fact]
        public void DenialsRequest_OtherMessageTypeGivesOnlyPaging()
        {
            // GET_SERVER_LIST is not a denials message, so the username PARAM is ignored. The
            // filter lists stay null and the flag stays false, yet BaseInfo is still filled.
            DenialsRequest request = Analyzer("GET_SERVER_LIST", "<PARAMETERS><PARAM name=\"username\">bob</PARAM></PARAMETERS>").GetDenialsRequest();
            Assert.Null(request.UserNames);
            Assert.False(request.GetTrueDenialsOnly);
            Assert.NotNull(request.BaseInfo);
        }

        [Fact]
        public void CleanupDataRequest_LastRunStepWins_HistoryTimesKept()
        {
            // HISTORY, GROUPS and USERS each carry a run flag, and the parser keeps the last step
            // whose run is exactly "true". The SOURCE "nonsense" is expected to be dropped rather
            // than fail the parse.
            var analyzer = Analyzer("CLEANUP_LM_DATA_REQUEST",
                "<CLEANUP name=\"c1\" description=\"old data\">" +
                "<HISTORY run=\"true\" start_time=\"2020,1,1,0,0,0\" end_time=\"2021,1,1,0,0,0\"/>" +
                "<GROUPS run=\"true\"/><USERS run=\"True\"/>" +
                "<CREATION_SOURCES><SOURCE>CSV</SOURCE><SOURCE>ManualEditing</SOURCE><SOURCE>nonsense</SOURCE></CREATION_SOURCES></CLEANUP>");

            CleanupDataRequest request = analyzer.GetCleanupDataRequest();

            Assert.Equal("c1", request.ProcessName);
            Assert.Equal("old data", request.ProcessDescription);
            // USERS says "True", which is not "true": GROUPS is the last step that runs.
            Assert.Equal(CleanupType.Groups, request.ProcessType);
            // HISTORY's start and end times are kept even though GROUPS becomes the process type.
            Assert.Equal(new DateTime(2020, 1, 1), request.StartTime);
            Assert.Equal(new DateTime(2021, 1, 1), request.EndTime);
            Assert.Equal(new[] { EntityCreationSource.CSV, EntityCreationSource.ManualEditing }, request.CreationSources);
        }

        [Fact]
        public void CleanupDataRequest_UsersCleanupAddsPersonalSettingsToManualEditing()
        {
            // With USERS as the step, PersonalSettings is appended after the sources sent, so the
            // expected order is ManualEditing then PersonalSettings.
            var analyzer = Analyzer("CLEANUP_LM_DATA_REQUEST",
                "<CLEANUP name=\"u\"><USERS run=\"true\"/><CREATION_SOURCES><SOURCE>ManualEditing</SOURCE></CREATION_SOURCES></CLEANUP>");

            CleanupDataRequest request = analyzer.GetCleanupDataRequest();

            Assert.Equal(CleanupType.Users, request.ProcessType);
            Assert.Equal(new[] { EntityCreationSource.ManualEditing, EntityCreationSource.PersonalSettings }, request.CreationSources);
            // A freshly parsed request has TotalRecords at 0.
            Assert.Equal(0, request.TotalRecords);
        }

        [Fact]
        public void CleanupMonitoringRequest_NeedsTheProcessNode_UnknownStatusIsBoth()
        {
            // Without a PROCESS element the parser returns null rather than an empty request, so
            // callers must check for null.
            Assert.Null(Analyzer("GET_DATA_CLEANUP_PROGRESS_STATUS_REQUEST", "").GetCleanupMonitoringRequest());

            // "paused" is not a known status and falls back to Both, while "in_progress" maps to
            // InProgress. The last call omits name, so the status mapping does not need it.
            var monitoring = Analyzer("GET_DATA_CLEANUP_PROGRESS_STATUS_REQUEST", "<PROCESS name=\"c1\" status=\"paused\"/>").GetCleanupMonitoringRequest();
            Assert.Equal("c1", monitoring.ProcessName);
            Assert.Equal(CleanupStatus.Both, monitoring.ProcessStatus);
            Assert.Equal(CleanupStatus.InProgress, Analyzer("GET_DATA_CLEANUP_PROGRESS_STATUS_REQUEST", "<PROCESS status=\"in_progress\"/>").GetCleanupMonitoringRequest().ProcessStatus);
        }

        [Fact]
        public void GroupLevelsRequest_DefaultsToTheWholeSqlRange()
        {
            // This message type is written in mixed case, unlike the others, and
            // consider_nested_groups accepts "TRUE" in upper case.
            var analyzer = Analyzer("GetGroupLevels",
                "<PARAMETERS><PARAM name=\"groupid\">3</PARAM><PARAM name=\"groupid\">4</PARAM>" +
                "<PARAM name=\"consider_nested_groups\">TRUE</PARAM><FEATURE name=\"f1\" vendor=\"v\"/></PARAMETERS>");

            GroupLevelsRequest request = analyzer.GetGroupLevelsRequest();

            // With no start_time or end_time, the window runs from SqlDateTime.MinValue to
            // SqlDateTime.MaxValue, the range a SQL Server datetime accepts.
            Assert.Equal((DateTime)SqlDateTime.MinValue, request.StartTimeUTC);
            Assert.Equal((DateTime)SqlDateTime.MaxValue, request.EndTimeUTC);
            Assert.Equal(new[] { 3, 4 }, request.GroupIDS);
            Assert.True(request.ConsiderNestedGroups);
            // A missing server gives an empty string, not null, and so does the FEATURE's missing
            // version. Absent license types leave the list null.
            Assert.Equal("", request.ServerName);
            Assert.Equal("", Assert.Single(request.Features).Version);
            Assert.Null(request.LicenseTypes);
        }

        [Fact]
        public void GroupLevelsReply_EveryoneIsUngrouped_UsageInHours()
        {
            var analyzer = Analyzer("GetGroupLevels", "");
            // The reply renames BravaTia_Everyone to UNGROUPED and writes usagetime_invariant as
            // UsageLevel times 24: 0.5 gives "12" and 0.0625 gives "1.5", with a dot as the
            // decimal separator.
            string reply = XMLBuilder.BuildGroupLevelsMessage(new List<GroupLevel>
            {
                new GroupLevel { GroupID = 1, GrouptName = "BravaTia_Everyone", UsageLevel = 0.5 },
                new GroupLevel { GroupID = 2, GrouptName = "cad", UsageLevel = 0.0625 },
            }, analyzer.ReqHeader);

            // Group rows are found as grandchildren of ULM that carry usagetime_invariant, so the
            // check does not depend on the element names the builder uses.
            var groups = Load(reply).SelectNodes("/ULM/*/*").Cast<XmlElement>().Where(e => e.HasAttribute("usagetime_invariant")).ToList();
            Assert.Equal(2, groups.Count);
            Assert.Equal("UNGROUPED", groups[0].GetAttribute("name"));
            Assert.Equal("12", groups[0].GetAttribute("usagetime_invariant"));
            Assert.Equal("cad", groups[1].GetAttribute("name"));
            Assert.Equal("1.5", groups[1].GetAttribute("usagetime_invariant"));
        }

        [Fact]
        public void GroupRequests_ParseTheirIds()
        {
            Assert.Equal(12, Analyzer("GetGroupDetails", "<PARAMETERS><PARAM name=\"group_id\">12</PARAM></PARAMETERS>").GetGroupDetailsRequest().GroupID);
            // GetGroupDetailsRequest returns null for GET_USERS_PER_GROUP, a message type it does
            // not handle.
            Assert.Null(Analyzer("GET_USERS_PER_GROUP", "").GetGroupDetailsRequest());

            Assert.Equal(5, Analyzer("GET_USERS_PER_GROUP", "<PARAMETERS><PARAM name=\"group_id\">5</PARAM></PARAMETERS>").GetGroupUsersRequest().GroupID);
            // No group id asks for the users that are in no group.
            Assert.Null(Analyzer("GET_USERS_PER_GROUP", "<PARAMETERS><PARAM name=\"group_id\"> </PARAM></PARAMETERS>").GetGroupUsersRequest().GroupID);
        }

        /// <summary>
        /// GetGroupListRequest and GetFullUsersListRequest read DISPLAY_DISABLED the same way.
        /// Padded " False " reads as false, and "yes" is not boolean text, so it also gives false.
        /// </summary>
        [Theory]
        [InlineData("true", true)]
        [InlineData(" False ", false)]
        [InlineData("yes", false)]
        public void ShowDisabledFlag_OnlyBooleanText(string value, bool expected)
        {
            string body = $"<DISPLAY_DISABLED value=\"{value}\"/>";
            Assert.Equal(expected, Analyzer("REQ_FULL_GROUPLIST", body).GetGroupListRequest().BShowDisabled);
            Assert.Equal(expected, Analyzer("USERS_FULL_LIST", body).GetFullUsersListRequest().BShowDisabled);
        }

        [Fact]
        public void OptionFileLists_TakeTheOptFileId()
        {
            Assert.Equal(9, Analyzer("REQ_FEATURES_DETAILS", "<OPTFILE id=\"9\"/>").GetFullFeaturesListRequest().OptFileID);
            Assert.Equal(4, Analyzer("REQ_FULL_POLICY_LIST", "<OPTFILE id=\"4\"/>").GetFullPolicyListRequest().OptFileID);
            // A bad id is logged and leaves the default.
            Assert.Equal(0, Analyzer("REQ_FULL_POLICY_LIST", "<OPTFILE id=\"x\"/>").GetFullPolicyListRequest().OptFileID);
            // REQ_FULL_GROUPLIST is not a policy-list message, so GetFullPolicyListRequest ignores
            // the OPTFILE and OptFileID stays 0.
            Assert.Equal(0, Analyzer("REQ_FULL_GROUPLIST", "<OPTFILE id=\"4\"/>").GetFullPolicyListRequest().OptFileID);
        }

        [Fact]
        public void HostDownTimeRequest_IsParsedForTheHostsAvailableMessage()
        {
            // The server value is padded to show trimming, and chart "1" sets ChartRequest. Both
            // times are read in Asia/Jerusalem and converted to UTC.
            var analyzer = Analyzer("GET_HOSTS_AVAILABLE_REQUEST",
                "<PARAMETERS><PARAM name=\"server\"> lm1 </PARAM><PARAM name=\"host\">h1</PARAM>" +
                "<PARAM name=\"start_time\">2024,7,1,12,0,0</PARAM><PARAM name=\"end_time\">2024,7,2,12,0,0</PARAM><PARAM name=\"chart\">1</PARAM></PARAMETERS>",
                "Asia/Jerusalem");

            HostDownTimeRequest request = analyzer.GetHostDownTimeRequest();

            Assert.Equal("lm1", request.ServerName);
            Assert.Equal("h1", request.HostName);
            // Israel is UTC+3 in July.
            Assert.Equal(new DateTime(2024, 7, 1, 9, 0, 0), request.StartTime);
            Assert.Equal(new DateTime(2024, 7, 2, 9, 0, 0), request.EndTime);
            Assert.True(request.ChartRequest);

            // For any other message type, such as GET_SESSION_IDLE_TIMES_REQUEST, the parser
            // returns null.
            Assert.Null(Analyzer("GET_SESSION_IDLE_TIMES_REQUEST", "").GetHostDownTimeRequest());
        }

        [Fact]
        public void FeaturesPackagesUpdate_PackagesCarryTheirMembers()
        {
            // Member FEATURE elements are nested inside a package FEATURE. The second one says
            // "True", so it is not a package, and its nested member is expected to be ignored,
            // which leaves PackageFeatures null.
            string posted = "<FEATURES>" +
                "<FEATURE name=\"suite\" description=\"Design suite\" vendor=\"adskflex\" is_package=\"true\">" +
                "<FEATURE name=\"acad\" description=\"AutoCAD\" vendor=\"adskflex\" feature_version=\" 2024 \"/></FEATURE>" +
                "<FEATURE name=\"inv\" description=\"Inventor\" vendor=\"adskflex\" is_package=\"True\"><FEATURE name=\"x\" description=\"\" vendor=\"v\"/></FEATURE>" +
                "</FEATURES>";
            var analyzer = Analyzer("UPDATE_PRODUCTS_FEATURES", "");

            List<FeaturesPackagesRequest> request;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(posted)))
            {
                // The features are read from the stream, not from the message body; the analyzer's
                // own message is an empty UPDATE_PRODUCTS_FEATURES.
                request = analyzer.GetUpdateFeaturesPackagesRequest(stream);
            }

            Assert.Equal(2, request.Count);
            Assert.Equal("suite", request[0].Feature);
            // A missing feature_version becomes "" and a padded one is trimmed. IsPackage is a
            // char, '1' or '0', not a bool.
            Assert.Equal("", request[0].FeatureVersion);
            Assert.Equal('1', request[0].IsPackage);
            var member = Assert.Single(request[0].PackageFeatures);
            Assert.Equal("acad", member.Feature);
            Assert.Equal("2024", member.FeatureVersion);
            Assert.Equal('0', member.IsPackage);
            // Only lower-case "true" makes a package.
            Assert.Equal('0', request[1].IsPackage);
            Assert.Null(request[1].PackageFeatures);

            // An empty FEATURES root yields null rather than an empty list.
            using (var empty = new MemoryStream(Encoding.UTF8.GetBytes("<FEATURES/>")))
            {
                Assert.Null(analyzer.GetUpdateFeaturesPackagesRequest(empty));
            }
        }

        /// <summary>
        /// One licence row with a padded version, 10 licences, 7 in use and 2 borrowed. Each test
        /// changes only the fields it checks.
        /// </summary>
        private static FeatureStatistics Feature(int id)
        {
            return new FeatureStatistics
            {
                LicenseId = id,
                FeatureName = "acad",
                Vendor = "adskflex",
                Version = " 1.0 ",
                LicenseType = LicenseTypes.Floating.ToString(),
                Server = "lm1",
                TotalNumOfLicenses = 10,
                NumOfLicensesInUse = 7,
                NumOfBorrowedLicenses = 2,
                LicenseServerEnabled = '1',
                ShowInStatistics = 'T',
            };
        }

        [Fact]
        public void LicensesReply_AvailableObsoleteAndCheckoutPolicy()
        {
            // current has a dup group and a Manual policy source, so its checkout policy is
            // written and editable. ended has an end date, a package and a Vendor source.
            var current = Feature(1);
            current.DupGroup = FLEXlmDupGroup.UserHost;
            current.CheckoutPolicySource = CheckoutPolicySource.Manual;
            var ended = Feature(2);
            ended.DateToUTC = new DateTime(2024, 1, 1);
            ended.PackageID = 5;
            ended.CheckoutPolicySource = CheckoutPolicySource.Vendor;

            var reply = Load(XMLBuilder.BuildLicenseServerInfo2Message(new List<FeatureStatistics> { current, ended }, 2, true).AsString());
            var rows = reply.SelectNodes("//Info").Cast<XmlElement>().ToList();

            Assert.Equal(2, rows.Count);
            Assert.Equal("1.0", rows[0].GetAttribute("version"));
            // available is total minus in use minus borrowed, 10 - 7 - 2 = 3. The padded version "
            // 1.0 " is trimmed to "1.0".
            Assert.Equal("3", rows[0].GetAttribute("available"));
            Assert.Equal("0", rows[0].GetAttribute("obsolete"));
            Assert.Equal("0x000000", rows[0].GetAttribute("forecolor"));
            // With PackageID unset, package_no is empty. For ended it is "2" although PackageID is
            // 5, so the attribute does not echo PackageID.
            Assert.Equal("", rows[0].GetAttribute("package_no"));
            Assert.Equal(((int)FLEXlmDupGroup.UserHost.ToCheckoutPolicy()).ToString(), rows[0].GetAttribute("checkout_policy"));
            Assert.Equal("true", rows[0].GetAttribute("chk_policy_editable"));

            // A set DateToUTC marks the row obsolete and greys it to 0x999999 instead of 0x000000.
            Assert.Equal("1", rows[1].GetAttribute("obsolete"));
            Assert.Equal("0x999999", rows[1].GetAttribute("forecolor"));
            Assert.Equal("2", rows[1].GetAttribute("package_no"));
            // Without a dup group no checkout_policy value is written, and the Vendor source makes
            // the policy non-editable.
            Assert.Equal("", rows[1].GetAttribute("checkout_policy"));
            Assert.Equal("false", rows[1].GetAttribute("chk_policy_editable"));
            // An export carries no total.
            Assert.Null(reply.SelectSingleNode("//TOTAL"));
        }

        /// <summary>
        /// With no source, a Floating licence is editable. Manual stays editable with a dup group,
        /// and Customer is editable only without one. Vendor is not editable, and a StandAlone type
        /// blocks editing even with no source.
        /// </summary>
        [Theory]
        [InlineData(null, false, "Floating", true)]
        [InlineData(CheckoutPolicySource.Manual, true, "Floating", true)]
        [InlineData(CheckoutPolicySource.Customer, false, "Floating", true)]
        [InlineData(CheckoutPolicySource.Customer, true, "Floating", false)]
        [InlineData(CheckoutPolicySource.Vendor, false, "Floating", false)]
        [InlineData(null, false, "StandAlone", false)]
        public void CheckoutPolicyEditing_FollowsTheUpdateRule(CheckoutPolicySource? source, bool hasDupGroup, string licenseType, bool expected)
        {
            var feature = Feature(1);
            feature.CheckoutPolicySource = source;
            feature.DupGroup = hasDupGroup ? FLEXlmDupGroup.UserHost : (FLEXlmDupGroup?)null;
            feature.LicenseType = licenseType;
            Assert.Equal(expected, feature.AllowCheckoutPolicyEditing());
        }

        [Fact]
        public void PackageLicensesReply_ListsTokensAndUsage()
        {
            var feature = Feature(3);
            feature.NumOfTokens = 4;
            // The single row is read at /ULM/MESSAGE/PARAM/Info. Its id comes from LicenseId and
            // num_of_tokens from the NumOfTokens set above.
            var info = (XmlElement)Load(XMLBuilder.BuildPackageLicensesMessage(new List<FeatureStatistics> { feature })).SelectSingleNode("/ULM/MESSAGE/PARAM/Info");

            Assert.Equal("3", info.GetAttribute("id"));
            Assert.Equal("acad", info.GetAttribute("product_name"));
            Assert.Equal("7", info.GetAttribute("used"));
            Assert.Equal("2", info.GetAttribute("borrowed"));
            Assert.Equal("4", info.GetAttribute("num_of_tokens"));
            // UsagePercent is in use over total, 7 / 10 = 0.7, checked to three decimals. Borrowed
            // licences are reported apart and do not enter it, since counting them would give 0.9.
            Assert.Equal(0.7, feature.UsagePercent, 3);
        }
    }
}
