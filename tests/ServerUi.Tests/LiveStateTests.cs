using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // A FLEXlm licence server as the server itself takes one on: its SERVERCONFIG parsed from the configuration request
    // by XmlAnalyzer (UPDATE_BRAVATIA_CONFIG), then what LMsSupervisor.ProcessServerConfigurationChanges hands on after
    // its licensed-ports check (StartMonitorServers with the new server's configuration request): the server is stored,
    // its FLEXlm plug-in made and its handler started, and the handler's sampling (lmutil of stubs/lmtools, through
    // the plug-in's lm_path set with UPDATE_BRAVATIA_CONFIG) stores the features and the licences in use. One server
    // per run; its lmutil state is a file of this run (LMTOOLS_STATE).
    internal static class FlexServer
    {
        public const string Description = "flexui";
        public const int Port = 27000;
        public const string Host = "127.0.0.1";
        // This run's files (lmutil's state, the options files the broker reports), beside the test dll, made anew each run.
        public static readonly string Folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LiveState");
        static readonly string StateFile = Path.Combine(Folder, "lmtools-state.json");
        const string Customer = "none";
        static readonly object _lock = new object();
        static bool _started;
        static Exception _failed;

        // The stand-in's state: two adskflex features, with or without their checkouts (alice's 10 minutes old, the others new).
        // lmutil prints the local time of the machine it runs on, which the FLEXlm plug-in reads as such (server-side sampling).
        static string State(bool checkouts)
        {
            string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm"), tenMinutesAgo = DateTime.Now.AddMinutes(-10).ToString("yyyy-MM-ddTHH:mm");
            string acad = !checkouts ? "" :
                "{'user': 'alice', 'host': 'ws1', 'display': 'ws1', 'version': '1.000', 'handle': 101, 'start': '" + tenMinutesAgo + "'}," +
                "{'user': 'bob', 'host': 'ws2', 'display': 'ws2', 'version': '1.000', 'handle': 102, 'start': '" + now + "', 'count': 2}";
            string inventor = !checkouts ? "" :
                "{'user': 'carol', 'host': 'ws3', 'display': 'ws3', 'version': '2.000', 'handle': 201, 'start': '" + now + "'}";
            return ("{'servers': [{'port': " + Port + ", 'hosts': ['" + Host + "'], 'version': '11.16.2', 'vendors': [{'name': 'adskflex', 'features': [" +
                "{'name': 'ACAD', 'version': '1.000', 'total': 10, 'expiry': '1-jan-2030', 'checkouts': [" + acad + "]}," +
                "{'name': 'INVENTOR', 'version': '2.000', 'total': 3, 'expiry': 'permanent', 'checkouts': [" + inventor + "]}]}]}]}").Replace('\'', '"');
        }

        // The request XML as the UI sends it, parsed by XmlAnalyzer as UIListener.AnalyzeMessage does.
        static XmlAnalyzer Request(string type, string body) => new XmlAnalyzer($"<ULM><MESSAGE type=\"{type}\" timezone=\"UTC\"/>{body}</ULM>", Customer, null);

        public static string Lmstat() => ServerFixture.Run(Path.Combine(ServerFixture.RepoRoot, "stubs/lmtools/lmutil"), $"lmstat -a -c {Port}@{Host}");

        /// <summary>Starts the licence server once per run and waits until its first sample is stored.</summary>
        public static void Start(ServerFixture server)
        {
            lock (_lock)
            {
                if (_started) return;
                if (_failed != null) throw new InvalidOperationException("the licence server did not start", _failed);
                try { StartOnce(server); }
                catch (Exception e) { _failed = e; throw; }
                _started = true;
            }
        }

        static void StartOnce(ServerFixture server)
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            File.WriteAllText(StateFile, State(false));
            Environment.SetEnvironmentVariable("LMTOOLS_STATE", StateFile);

            // The FLEXlm type's lm_path (plug-in configuration, category Plugin) through the configuration request.
            var config = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_BRAVATIA_CONFIG_REQUEST",
                $"<CONFIG name=\"lm_path\" type=\"System.String\" value=\"{Path.Combine(ServerFixture.RepoRoot, "stubs/lmtools")}\" category=\"5\"/>"), false, null, false);
            Assert.NotEqual(MessageTypes.ErrorMessage, (MessageTypes)Enum.Parse(typeof(MessageTypes),
                ((XmlElement)new XmlDocument { InnerXml = config }.SelectSingleNode("/ULM/MESSAGE")).GetAttribute("type"), true));

            var servers = Request("UPDATE_BRAVATIA_CONFIG_REQUEST",
                $"<SERVERCONFIG id=\"-1\" description=\"{Description}\" timezone=\"UTC\" enabled=\"1\" sampleRate=\"15\" is_triad=\"0\" " +
                $"licensemanager=\"FLEXlm\" has_license_file=\"0\" server_side_sampling=\"1\"><HOST id=\"\" hostname=\"{Host}\" port=\"{Port}\"/></SERVERCONFIG>")
                .AnalyzeLicenseServerRequest();
            LMHandler.InitLoggerDefaultParams();
            CustomerMapper.Map[Customer].LmsSupervisor.StartMonitorServers(new List<LicenseServer>(),
                servers.Select(s => new LicenseServerConfigurationRequest(s, DateTime.UtcNow)).ToList());

            // The first sample stores the features; the checkouts made after it are stored by a later sample.
            WaitFor(server, $"SELECT COUNT(*) FROM jalderen_license_inventory WHERE DATE_TO_UTC IS NULL AND LICENSE_SERVER_ID=({ServerIdSql})", "2");
            File.WriteAllText(StateFile, State(true));
            WaitFor(server, OpenSessionsSql(""), "3");
        }

        static readonly string ServerIdSql = $"SELECT ID FROM jalderen_license_servers WHERE DESCRIPTION='{Description}'";

        public static int ServerId(ServerFixture server) => int.Parse(server.Sql(ServerIdSql).Trim());

        /// <summary>SQL counting this licence server's open licence sessions (and <paramref name="where"/>).</summary>
        public static string OpenSessionsSql(string where) => "SELECT COUNT(*) FROM jalderen_used_licenses_hs u JOIN jalderen_license_inventory l ON u.LICENSE_ID = l.ID " +
            $"WHERE u.END_TIME_UTC IS NULL AND l.LICENSE_SERVER_ID=({ServerIdSql}) {where}";

        public static void WaitFor(ServerFixture server, string sql, string expected, int seconds = 60)
        {
            string value = null;
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(500))
                if ((value = server.Sql(sql).Trim()) == expected) return;
            Assert.Fail($"{sql}: {value}, expected {expected}");
        }
    }

    // Live licence state: the jobs UIListener.PerformRequest hands to RequestProcessor after its licence gate (without
    // ACL: no session, no denied servers), on the licence server above.
    [Collection("server")]
    public class LiveStateTests : UiJobTest
    {
        public LiveStateTests(ServerFixture server) : base(server) { FlexServer.Start(server); }

        static readonly List<int> NoDeniedServers = new List<int>();
        // The paging the UI sends with its paged lists.
        const string Page = "<PAGING start_record=\"0\" page_size=\"50\"/>";

        [Fact]
        public void LicenseInfo_ShowsTheServerAndItsFeatures()
        {
            var info = Xml(RequestProcessor.ProcessLicenseInfoRequest(Request("LICENSE_INFO_REQUEST"), NoDeniedServers));
            Assert.Contains("ACAD", info.OuterXml);
            Assert.Contains(FlexServer.Description, info.OuterXml);

            var info2 = Xml(RequestProcessor.ProcessLicenseInfo2Request(Request("LICENSE_INFO2_REQUEST", "<FEATURE name=\"ACAD\"/>"), NoDeniedServers));
            Assert.Contains("ACAD", info2.OuterXml);
            Assert.DoesNotContain("INVENTOR", info2.OuterXml);
        }

        [Fact]
        public void ActiveProducts_ListTheLicencesInUse()
        {
            var active = Xml(RequestProcessor.ProcessActiveProductsRequest(Request("ACTIVE_PRODUCTS_REQUEST"), NoDeniedServers));
            Assert.Contains("alice", active.OuterXml);
            Assert.Contains("bob", active.OuterXml);

            var active2 = Xml(RequestProcessor.ProcessActiveProducts2Request(Request("ACTIVE_PRODUCTS2_REQUEST", Page + "<FEATURE name=\"ACAD\"/>"), NoDeniedServers, false, null));
            Assert.Contains("alice", active2.OuterXml);
            Assert.DoesNotContain("carol", active2.OuterXml);
        }

        // WORKSTATIONS_STATUS3 lists the workstations (hosts) with their agents' state; a host added by the UI has none.
        [Fact]
        public void WorkstationsStatus3_ListsTheWorkstations()
        {
            string name = Unique("wsst");
            AddHost(name, "10.1.2.3");

            var reply = Xml(RequestProcessor.ProcessWorkstationsStatus3Request(Request("WORKSTATIONS_STATUS3_REQUEST", Page + $"<HOSTNAME>{name}</HOSTNAME>"), false));

            Assert.Contains(name, reply.OuterXml);
            Assert.Contains("10.1.2.3", reply.OuterXml);
        }

        // Hosts (workstations): add, list (search and host group), update (host group membership), remove.
        [Fact]
        public void Hosts_AddListGroupRemove()
        {
            string name = Unique("host");
            string id = AddHost(name, "10.0.0.7");

            var list = Xml(RequestProcessor.ProcessGetHostsPerPage(Request("GET_HOSTS_PER_PAGE_REQUEST",
                $"<PAGING start_record=\"0\" page_size=\"50\" search=\"{name}\"/>")));
            Assert.Equal("1", list.SelectSingleNode("/ULM/TOTAL").InnerText);
            Assert.Contains(name, list.OuterXml);

            string group = Unique("hgrp");
            var added = Xml(RequestProcessor.ProcessAddHostGroupRequest(Request("ADD_HOST_GROUP_REQUEST",
                $"<PARAMETERS><PARAM name=\"hostgroup_name\">{group}</PARAM></PARAMETERS>")));
            string groupId = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{group}' AND IS_COMPUTERS_GROUP='1'").Trim();
            Assert.NotEqual("", groupId);

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddHostsToHostGroup(Request("ADD_HOST_TO_HOSTGROUP_REQUEST",
                $"<HOSTGROUPID>{groupId}</HOSTGROUPID><HOSTS><HOST>{id}</HOST></HOSTS>"))));
            var inGroup = Xml(RequestProcessor.ProcessGetHostsPerPage(Request("GET_HOSTS_PER_PAGE_REQUEST", Page + $"<HOST_GROUP_ID>{groupId}</HOST_GROUP_ID>")));
            Assert.Contains(name, inGroup.OuterXml);

            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessDeleteHostsFromHostGroup(Request("DELETE_HOSTS_FROM_HOSTGROUP_REQUEST",
                $"<HOSTGROUPID>{groupId}</HOSTGROUPID><HOSTS><HOST>{id}</HOST></HOSTS>"))));
            Assert.DoesNotContain(name, RequestProcessor.ProcessGetHostsPerPage(Request("GET_HOSTS_PER_PAGE_REQUEST", Page + $"<HOST_GROUP_ID>{groupId}</HOST_GROUP_ID>")));

            var removed = RequestProcessor.ProcessRemoveHostRequest(Request("REMOVE_HOST_REQUEST", $"<HOST id=\"{id}\"/>"));
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(removed));
            Assert.Equal("", Server.Sql($"SELECT ID FROM jalderen_computers WHERE HOSTNAME='{name}'").Trim());
        }

        // The hosts page sorted by a workstation-status column it does not list, or by an unknown key, still lists its hosts.
        [Theory]
        [InlineData("last_heartbit")]
        [InlineData("nosuchkey")]
        public void Hosts_SortedByAnAgentColumnOrAnUnknownKey_AreListed(string sort)
        {
            string name = Unique("host");
            AddHost(name, "10.0.0.6");

            var list = Xml(RequestProcessor.ProcessGetHostsPerPage(Request("GET_HOSTS_PER_PAGE_REQUEST",
                $"<PAGING start_record=\"0\" page_size=\"50\" search=\"{name}\" sort=\"{sort}\" dir=\"asc\"/>")));
            Assert.Equal(name, ((XmlElement)list.SelectSingleNode("/ULM/HOSTS/HOST"))?.GetAttribute("hostname"));
        }

        [Fact]
        public void AddHost_TwiceIsRefused()
        {
            string name = Unique("host");
            AddHost(name, "10.0.0.8");

            var again = Xml(RequestProcessor.ProcessAddHostRequest(Request("ADD_HOST_REQUEST",
                $"<PARAMETERS><PARAM name=\"host_name\">{name}</PARAM><PARAM name=\"IP\">10.0.0.9</PARAM></PARAMETERS>")));

            Assert.Equal($"Computer {name} already exists", again.SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // ADD_HOST stores the workstation; its reply carries the new host's ID.
        string AddHost(string name, string ip)
        {
            var reply = Xml(RequestProcessor.ProcessAddHostRequest(Request("ADD_HOST_REQUEST",
                $"<PARAMETERS><PARAM name=\"host_name\">{name}</PARAM><PARAM name=\"IP\">{ip}</PARAM></PARAMETERS>")));
            string id = reply.SelectSingleNode("/ULM/PARAM").InnerText;
            Assert.Equal(id, Server.Sql($"SELECT ID FROM jalderen_computers WHERE HOSTNAME='{name}'").Trim());
            return id;
        }

        // REMOVE_LICENSE: the licence in use found by feature, server and handle, removed by the FLEXlm plug-in with
        // lmremove (no broker serves this licence server), and gone from the licence server's own lmstat; the next
        // sample then ends the session.
        [Fact]
        public void RemoveLicense_RemovesTheCheckoutThroughThePlugin()
        {
            Assert.Contains("carol ws3", FlexServer.Lmstat());

            var reply = RequestProcessor.ProcessRemoveLicenseRequest(Request("REMOVE_LICENSE_REQUEST",
                $"<PARAMETERS><PARAM name=\"product\">INVENTOR</PARAM><PARAM name=\"server\">{FlexServer.Description}</PARAM><PARAM name=\"handle\">201</PARAM></PARAMETERS>"));

            Assert.Equal(MessageTypes.Success, TypeOf(reply));
            Assert.DoesNotContain("carol", FlexServer.Lmstat());
            FlexServer.WaitFor(Server, FlexServer.OpenSessionsSql("AND u.HANDLE=201"), "0");
            Assert.DoesNotContain("carol", RequestProcessor.ProcessActiveProductsRequest(Request("ACTIVE_PRODUCTS_REQUEST"), NoDeniedServers));
        }

        // Rules the live-state jobs rest on.

        // A licence in use the server does not know (no such handle on that server and feature) is not removed.
        [Fact]
        public void RemoveLicense_UnknownHandle_IsNotFound()
        {
            var reply = Xml(RequestProcessor.ProcessRemoveLicenseRequest(Request("REMOVE_LICENSE_REQUEST",
                $"<PARAMETERS><PARAM name=\"product\">ACAD</PARAM><PARAM name=\"server\">{FlexServer.Description}</PARAM><PARAM name=\"handle\">999</PARAM></PARAMETERS>")));

            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(reply.OuterXml));
            Assert.Equal($"Cannot find license: ACAD on server: {FlexServer.Description}", reply.SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Contains("alice ws1", FlexServer.Lmstat());
        }

        // The servers the session may not see (UIListener's ServerTools.GetDenyServersList under ACL) are left out.
        [Fact]
        public void DeniedServer_IsLeftOutOfTheLiveState()
        {
            var denied = new List<int> { FlexServer.ServerId(Server) };

            Assert.DoesNotContain("ACAD", Xml(RequestProcessor.ProcessLicenseInfoRequest(Request("LICENSE_INFO_REQUEST"), denied)).OuterXml);
            Assert.DoesNotContain("ACAD", Xml(RequestProcessor.ProcessLicenseInfo2Request(Request("LICENSE_INFO2_REQUEST", "<FEATURE name=\"ACAD\"/>"), denied)).OuterXml);
            Assert.DoesNotContain("alice", Xml(RequestProcessor.ProcessActiveProductsRequest(Request("ACTIVE_PRODUCTS_REQUEST"), denied)).OuterXml);
            Assert.DoesNotContain("alice", Xml(RequestProcessor.ProcessActiveProducts2Request(Request("ACTIVE_PRODUCTS2_REQUEST", Page), denied, false, null)).OuterXml);
        }

        // ACTIVE_PRODUCTS2 offers removal where the plug-in supports it, 5 minutes after the checkout (FLEXlm's vendor).
        [Fact]
        public void ActiveProducts2_OffersRemovalOnlyAfterFiveMinutes()
        {
            var products = Xml(RequestProcessor.ProcessActiveProducts2Request(Request("ACTIVE_PRODUCTS2_REQUEST", Page + "<FEATURE name=\"ACAD\"/>"), NoDeniedServers, false, null));

            Assert.Equal("1", ((XmlElement)products.SelectSingleNode("//PRODUCT[@username='alice']")).GetAttribute("remove_lic_enabled"));
            Assert.Equal("0", ((XmlElement)products.SelectSingleNode("//PRODUCT[@username='bob']")).GetAttribute("remove_lic_enabled"));
        }
    }
}
