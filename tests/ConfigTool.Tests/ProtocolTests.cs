/*
 * Checks that the tool and the server agree on the wire format by loading both assemblies side by
 * side through the tool and server extern aliases. Requests built by the tool's XMLBuilder are
 * parsed by the server's XmlAnalyzer, and replies built by the server's builder are parsed by the
 * tool's analyzer. In each test a builder on one side is paired with the analyzer on the other,
 * and the shared MessageTypes enum is the value both sides are compared against.
 */
extern alias tool;
extern alias server;

using System.Collections.Generic;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using Xunit;
using ToolBuilder = tool::BravaTia.Server.XMLBuilder;
using ToolAnalyzer = tool::BravaTia.Server.XmlAnalyzer;
using ToolConfig = tool::BravaTia.Server.DAL.Domain.Config;
using ToolServer = tool::BravaTia.Server.VO.LicenseServerConfiguration;
using ServerAnalyzer = server::BravaTia.Server.XmlAnalyzer;
using ServerBuilder = server::BravaTia.Server.XMLBuilder;
using ServerUserHeader = server::BravaTia.Server.DAL.Domain.UserHeader;
using ServerLdapDomain = server::BravaTia.Server.DAL.Domain.ConfigLdapDomain;
using ServerLdapSyncDef = server::BravaTia.Server.DAL.Domain.ConfigLdapSyncDef;

namespace ConfigTool.Tests
{
    /// <summary>
    /// One message is one value on both sides: what the tool sends, the server's UIListener switches on, and what the
    /// server answers, the tool's forms test for.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Only the parsing of the request text is exercised: the second argument is empty and the
        /// third null.
        /// </summary>
        static ServerAnalyzer AtServer(string request) => new ServerAnalyzer(request, "", null);

        /// <summary>
        /// Each row pairs a request string built by the tool with the message type the server must
        /// read from it, and xUnit runs the theory once per row.
        /// </summary>
        public static IEnumerable<object[]> Requests()
        {
            // log in: connection settings, then the name step of the two-phase login
            yield return new object[] { ToolBuilder.BuildGetLoginFormSettingsRequest(null), MessageTypes.GET_LOGIN_FORM_SETTINGS_REQUEST };
            yield return new object[] { ToolBuilder.BuildUserAuthenticationRequest("admin", "", true, null), MessageTypes.USER_AUTHENTICATE_REQUEST };
            // show the configuration; export it
            yield return new object[] { ToolBuilder.BuildGetConfigRequest(false, "s1"), MessageTypes.GET_BASIC_CONFIG_REQUEST };
            yield return new object[] { ToolBuilder.BuildGetExportRequest("s1"), MessageTypes.GET_EXPORT_CONFIGURATION_REQUEST };
            // Apply
            yield return new object[] { ToolBuilder.BuildConfigUpdateRequest(false, "s1", new List<ToolServer>(), null,
                new Dictionary<string, ToolConfig>(), null, null, null, null, false), MessageTypes.UPDATE_BRAVATIA_CONFIG_REQUEST };
        }

        [Theory]
        [MemberData(nameof(Requests))]
        public void Tool_requests_parse_at_the_server_to_the_messages_its_listener_switches_on(string request, MessageTypes expected)
        {
            // TypeOfMessage is the server's reading of the request. A builder and the server's
            // listener that use different type values fail here.
            Assert.Equal(expected, AtServer(request).TypeOfMessage);
        }

        [Fact]
        public void Export_request_asks_the_server_for_an_export()
        {
            // The message type alone does not mark an export. The parsed config request must also
            // carry ExportRequest set.
            Assert.True(AtServer(ToolBuilder.BuildGetExportRequest("s1")).GetConfigRequest().ExportRequest);
        }

        [Fact]
        public void Apply_sends_servers_hosts_and_settings_the_server_reads_back()
        {
            // One live server with one host whose name is padded with spaces, to check what the
            // server reads back.
            var servers = new List<ToolServer>
            {
                new ToolServer
                {
                    ID = 7, Description = "FLEXlm main", TimeZone = "UTC", Enabled = '1', SampleRate = 60, IsTriad = '0',
                    LicenseManagerType = "FLEXlm", HasLicenseFile = '0', ServerSideSampling = '1',
                    LMHosts = new List<LMHostBase> { new LMHostBase { ID = 3, Hostname = " lic1 ", Port = 27000 } }
                }
            };
            var deleted = new List<ToolServer> { new ToolServer { ID = 8, Description = "old", Enabled = '2', LicenseManagerType = "RLM" } };
            // The setting value is padded with spaces in the same way as the host name.
            var configs = new Dictionary<string, ToolConfig>
            {
                ["ui_listener_port"] = new ToolConfig { ID = 2, ConfigName = "ui_listener_port", ConfigType = "int", ConfigVal = " 7014 ", ConfigCategory = 1 }
            };

            var analyzer = AtServer(ToolBuilder.BuildConfigUpdateRequest(false, "s1", servers, deleted, configs, null, null, null, null, false));

            var read = analyzer.AnalyzeLicenseServerRequest();
            // Both the kept and the deleted server come back, kept first and deleted second.
            Assert.Equal(2, read.Count);
            Assert.Equal("FLEXlm main", read[0].Description);
            // By the time the server reads the host name, its surrounding spaces are gone.
            Assert.Equal("lic1", read[0].LMHosts[0].Hostname);
            Assert.Equal(27000, read[0].LMHosts[0].Port);
            // a removed server travels with the removal mark '2'
            Assert.Equal("old", read[1].Description);
            // A dictionary of one setting yields exactly one config update, and " 7014 " is read
            // as "7014".
            var config = Assert.Single(analyzer.UpdateConfigRequest());
            Assert.Equal("ui_listener_port", config.ConfigName);
            Assert.Equal("7014", config.ConfigVal);
        }

        [Fact]
        public void Server_replies_are_the_types_the_tool_tests_for()
        {
            // An error reply carries its text, which the tool reads back unchanged with
            // GetErrorMessage.
            var error = new ToolAnalyzer(ServerBuilder.BuildErrorMessage("Session expired"));
            Assert.Equal(MessageTypes.ErrorResponse, error.TypeOfMessage);
            Assert.Equal("Session expired", error.GetErrorMessage());

            Assert.Equal(MessageTypes.SuccessResponse, new ToolAnalyzer(ServerBuilder.BuildSuccessMessage()).TypeOfMessage);
            Assert.Equal(MessageTypes.PermissionDeniedResponse, new ToolAnalyzer(ServerBuilder.BuildNoPermissionMessage()).TypeOfMessage);

            // The first argument sets the kind of reply. LoginSessionResponse with "0" reads at
            // the tool as LogInNotRequiredResponse, and AuthenticationRequired reads as
            // LogInFormSettingsResponse, so the two sides use different names for the same reply.
            var noLogin = ServerBuilder.BuildLoginFormSettings(MessageTypes.LoginSessionResponse, "0", null, null, false, null, false);
            Assert.Equal(MessageTypes.LogInNotRequiredResponse, new ToolAnalyzer(noLogin).TypeOfMessage);
            var loginForm = ServerBuilder.BuildLoginFormSettings(MessageTypes.AuthenticationRequired, null, null, null, false, null, false);
            Assert.Equal(MessageTypes.LogInFormSettingsResponse, new ToolAnalyzer(loginForm).TypeOfMessage);
        }

        [Fact]
        public void Login_reply_gives_the_tool_its_session()
        {
            // The session ID the server puts in the login reply is the one the tool hands back
            // from GetSessionID.
            var reply = new ToolAnalyzer(ServerBuilder.BuildUserAuthenticationMessage("S-42", new ServerUserHeader { ID = 1, UserName = "admin" }));

            Assert.Equal(MessageTypes.UserAuthenticationResponse, reply.TypeOfMessage);
            Assert.Equal("S-42", reply.GetSessionID());
        }

        [Fact]
        public void Afternoon_recent_sync_time_reaches_the_tool_unchanged()
        {
            // 15:30 is past noon. A time written in a 12-hour form without its half-day marker
            // would read back as 03:30 and fail the final equality.
            var sync = new ServerLdapSyncDef { Name = "staff", StartFrom = "", RecentSyncUtc = new System.DateTime(2024, 3, 5, 15, 30, 0) };
            var domain = new ServerLdapDomain { Username = "admin", DomainName = "corp.test" };
            domain.LdapSyncDefs.Add(sync);

            // Only the LDAP domains are given; every other section is null.
            var reply = new ToolAnalyzer(ServerBuilder.BuildConfigMessage(null, null, null, new[] { domain }, true, null, null, null, null));

            Assert.Equal(new System.DateTime(2024, 3, 5, 15, 30, 0), reply.GetConfigLdapDomainsElements()[0].SyncDefinitions[0].RecentSyncUtc);
        }

        [Fact]
        public void Name_step_reply_passes_only_with_OK_and_gives_the_authentication_id()
        {
            string id;
            // The name-step reply is written by hand. GetUserCheck returns true only when RESULT
            // is OK and hands out AUTHENTICATIONID through the out parameter.
            Assert.True(new ToolAnalyzer("<ULM><MESSAGE type=\"Authentication\" /><RESULT>OK</RESULT><AUTHENTICATIONID>A7</AUTHENTICATIONID></ULM>").GetUserCheck(out id));
            Assert.Equal("A7", id);
            Assert.False(new ToolAnalyzer("<ULM><MESSAGE type=\"Authentication\" /><RESULT>Unknown user</RESULT></ULM>").GetUserCheck(out id));
            // Any other RESULT gives false, and the id comes back as an empty string, not null.
            Assert.Equal("", id);
        }
    }
}
