using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;
using BravaTia.Server;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // FlexLM options files of the licence server of LiveStateTests (FlexServer). The server reads an options file from
    // the broker's OptionFileReader message (the broker reads the file on the licence server's host): the message goes
    // where the UI listener's BROKER_MESSAGE and the brokers listener hand it, the licence server's LMHandler
    // (ProcessMessage for its host and port). The UI jobs after the licence gate (and after the option-file licence
    // flag for the list) then show and change its rules, and WRITE_TO_SERVER hands the rewritten file to the broker as
    // save_option_file and reread commands for each host of the licence server (broker_lm_commands), which the broker
    // fetches and writes over the file.
    [Collection("server")]
    public class OptionFilesTests : UiJobTest
    {
        public OptionFilesTests(ServerFixture server) : base(server) { FlexServer.Start(server); }

        // The options files "on the licence server's host" that the broker reports.
        static readonly string Folder = FlexServer.Folder;

        // The broker's OptionFileReader report of an options file (path, CRC, lines) for the licence server's port.
        static string OptionFileReader(string vendor, string path, string crc, string crcStatus) =>
            new XElement("ULM",
                new XElement("MESSAGE", new XAttribute("type", "OptionFileReaderMessage"), new XAttribute("msg_id", "1"),
                    new XAttribute("server_local_time", DateTime.UtcNow.ToString("yyyy-MM-dd_HH:mm:ss"))),
                new XElement("details", new XAttribute("server", FlexServer.Host), new XAttribute("port", FlexServer.Port),
                    new XAttribute("vendor", vendor), new XAttribute("read_interval", "60"), new XAttribute("option_file_path", path),
                    new XAttribute("option_file_description", Path.GetFileName(path)), new XAttribute("crc_status", crcStatus), new XAttribute("crc", crc)),
                new XElement("info", File.ReadAllText(path))).ToString();

        static string Deliver(string brokerMessage) =>
            BravaTia.Server.Logic.CustomerMapper.Map[Customer].LmsSupervisor
                .FetchLMHandlerByHostPort(FlexServer.Host, FlexServer.Port.ToString()).ProcessMessage(FlexServer.Host, FlexServer.Port.ToString(), brokerMessage);

        string ReadOptionsFile(string vendor, string text, string crc = "1234")
        {
            string path = Path.Combine(Folder, vendor + ".opt");
            File.WriteAllText(path, text);
            Deliver(OptionFileReader(vendor, path, crc, "new"));
            string id = Server.Sql($"SELECT ID FROM jalderen_option_files WHERE LOCAL_PATH='{path}'").Trim();
            Assert.NotEqual("", id);
            return id;
        }

        [Fact]
        public void OptionsFile_ReadChangeRuleWriteToServer()
        {
            string id = ReadOptionsFile("adskflex",
                "GROUP designers alice bob\nINCLUDE ACAD GROUP designers\nINCLUDE GHOST USER alice\nEXCLUDEALL USER mallory\n");

            var list = Xml(RequestProcessor.ProcessOptFilesListRequest(Request("OPTION_FILES_LIST_REQUEST", "<DISPLAY_DISABLED value=\"true\"/>"), new System.Collections.Generic.List<int>()));
            Assert.Contains("adskflex.opt", list.OuterXml);

            var excluded = Xml(RequestProcessor.ProcessGetAllPermissions(Request("GET_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>exclude all</TYPE><OPTFILE id=\"{id}\"/><ENTITY>USER</ENTITY>")));
            Assert.Contains("mallory", excluded.OuterXml);

            // The server may write the file back only when told to manage it.
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(RequestProcessor.ProcessUpdateOptFileDetails(Request("UPDATE_OPTION_FILES_DETAILS_REQUEST",
                $"<OPTFILE OptFileId=\"{id}\" enableAutoUpdate=\"0\" updateTime=\"\" override_on_license_server=\"1\"/>"), null)));

            // The rule changed: EXCLUDEALL now names carol instead of mallory.
            string carol = Server.Sql("SELECT ID FROM jalderen_users WHERE USER_NAME='carol'").Trim();
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessSaveAllPermissions(Request("SAVE_ALL_PERMISSIONS_REQUEST",
                $"<TYPE>exclude all</TYPE><OPTFILE id=\"{id}\"/><USERS changed=\"true\"><USER id=\"{carol}\" value=\"carol\"/></USERS>"))));

            var written = RequestProcessor.ProcessWriteToServer(Request("WRITE_TO_SERVER_REQUEST", $"<OPTFILEID id=\"{id}\"/>"));
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(written));

            string data = XElement.Parse(Server.Sql($"SELECT COMMAND_DATA FROM broker_lm_commands WHERE HOST_ID IN (SELECT ID FROM jalderen_lm_hosts WHERE SERVER_ID={FlexServer.ServerId(Server)}) AND COMMAND={(int)BravaTia.Server.Enums.BrokerCommands.save_option_file} ORDER BY ID DESC LIMIT 1").Trim()).Attribute("data").Value;
            Assert.Contains("EXCLUDEALL USER carol", data);
            Assert.DoesNotContain("mallory", data);
            Assert.Contains("INCLUDE ACAD GROUP designers", data);
            // Only rules of features the licence server has are written (it has no GHOST).
            Assert.DoesNotContain("GHOST", data);
        }

        // GET_PER_USERS_DATA_REQUEST as UIListener hands it on (under the update type): one feature's rules per user.
        [Fact]
        public void PerEntityData_ListsTheFeaturesRules()
        {
            string id = ReadOptionsFile("vendpu", "EXCLUDE ACAD USER mallory\nINCLUDE ACAD USER alice\nTIMEOUT ACAD 3600\nEXCLUDE ACAD INTERNET 10.1.2.*\n");
            string mallory = Server.Sql("SELECT ID FROM jalderen_users WHERE USER_NAME='mallory'").Trim();

            var reply = Xml(RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(Request("GET_PER_USERS_DATA_REQUEST",
                $"<FEATURE name=\"ACAD\"/><OPTFILE id=\"{id}\"/>"), MessageTypes.UPDATE_PER_USERS_DATA_REQUEST, BravaTia.Server.Enums.OptionEntityType.USER));
            var user = (XmlElement)reply.SelectSingleNode($"/ULM/PERUSER_PERMISSIONS/PERUSER_PERMISSION[@user_id='{mallory}']");
            Assert.Equal("true", user.GetAttribute("excluded"));
            Assert.NotNull(reply.SelectSingleNode("/ULM/PERUSER_PERMISSIONS/PERUSER_PERMISSION[@name='alice'][@included='true']"));

            // Its CSV stylesheet (the reply's own type names it): one line per user.
            var xslt = new XslCompiledTransform();
            xslt.Load(new XmlTextReader(typeof(RequestProcessor).Assembly.GetManifestResourceStream(
                $"BravaTia.Server.Xslt_files.{reply.SelectSingleNode("/ULM/MESSAGE/@type").Value}.csv.xsl")));
            var csv = new StringWriter();
            xslt.Transform(reply, null, csv);
            Assert.Contains($"\"ACAD\",\"{mallory}\",\"mallory\",\"true\"", csv.ToString());

            // GET_PER_FEATURES_DATA_REQUEST: the feature's own rules, by the same permission rows.
            Assert.NotNull(Xml(RequestProcessor.ProcessGetPerFeatureDataRequest(Request("GET_PER_FEATURES_DATA_REQUEST", $"<FEATURE name=\"ACAD\"/><OPTFILE id=\"{id}\"/>")))
                .SelectSingleNode("/ULM/PERFEATURE_PERMISSIONS/PERFEATURE_PERMISSION[@permission_name='TIMEOUT'][@value='3600']"));

            // GET_PER_DOMAINS_DATA_REQUEST: the feature's rules per internet address.
            Assert.NotNull(Xml(RequestProcessor.ProcessGetPerEntityPermissionsDataRequest(Request("GET_PER_DOMAINS_DATA_REQUEST",
                $"<FEATURE name=\"ACAD\"/><OPTFILE id=\"{id}\"/>"), MessageTypes.UPDATE_PER_DOMAINS_DATA_REQUEST, BravaTia.Server.Enums.OptionEntityType.INTERNET))
                .SelectSingleNode("/ULM/PERIP_PERMISSIONS/PERIP_PERMISSION[@ip='10.1.2.*'][@excluded='true']"));
        }

        // Rules the option-file jobs rest on.

        string ExcludedUsers(string id) => Xml(RequestProcessor.ProcessGetAllPermissions(Request("GET_ALL_PERMISSIONS_REQUEST",
            $"<TYPE>exclude all</TYPE><OPTFILE id=\"{id}\"/><ENTITY>USER</ENTITY>"))).OuterXml;

        void SetOverride(string id, bool serverManagesTheFile) =>
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(RequestProcessor.ProcessUpdateOptFileDetails(Request("UPDATE_OPTION_FILES_DETAILS_REQUEST",
                $"<OPTFILE OptFileId=\"{id}\" enableAutoUpdate=\"0\" updateTime=\"\" override_on_license_server=\"{(serverManagesTheFile ? 1 : 0)}\"/>"), null)));

        // A file the server only reads is not written back; nor is a file the server does not know.
        [Fact]
        public void WriteToServer_ReadOnlyOrUnknownFile_IsRefused()
        {
            string id = ReadOptionsFile("vendro", "EXCLUDEALL USER mallory\n");

            var readOnly = Xml(RequestProcessor.ProcessWriteToServer(Request("WRITE_TO_SERVER_REQUEST", $"<OPTFILEID id=\"{id}\"/>")));
            Assert.StartsWith("BravaTia is configured to only read the Options file.", readOnly.SelectSingleNode("/ULM/MESSAGE").InnerText);

            var unknown = Xml(RequestProcessor.ProcessWriteToServer(Request("WRITE_TO_SERVER_REQUEST", "<OPTFILEID id=\"987654\"/>")));
            Assert.Equal("Failed to write to server", unknown.SelectSingleNode("/ULM/MESSAGE").InnerText);

            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM broker_lm_commands WHERE VENDOR='vendro'").Trim());
        }

        // A changed file on the licence server (new CRC) replaces the server's copy while the server only reads it; once
        // the server manages the file, the change is refused with an alert and the server's rules stay.
        [Fact]
        public void ChangedFileOnTheLicenceServer_AppliedOnlyWhileTheServerJustReadsIt()
        {
            string id = ReadOptionsFile("vendch", "EXCLUDEALL USER mallory\n", "1");
            Assert.Contains("mallory", ExcludedUsers(id));

            ReadOptionsFile("vendch", "EXCLUDEALL USER eve\n", "2");
            Assert.Contains("eve", ExcludedUsers(id));
            Assert.DoesNotContain("mallory", ExcludedUsers(id));

            SetOverride(id, true);
            ReadOptionsFile("vendch", "EXCLUDEALL USER trent\n", "3");
            Assert.Contains("eve", ExcludedUsers(id));
            Assert.DoesNotContain("trent", ExcludedUsers(id));
            Assert.NotEqual("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_easyadmin_alerts WHERE MESSAGE_TYPE={(int)BravaTia.Server.Enums.ConsoleAlertMessageType.OptionsFileUpdatedIllegally}").Trim());
        }

        // Automatic write-back at a time of day: a time that can't be read is refused, and the corrected time then arms it.
        [Fact]
        public void AutoUpdate_AfterAnUnreadableTime_TheCorrectedTimeIsTakenAndCanBeSwitchedOff()
        {
            string id = ReadOptionsFile("vendau", "EXCLUDEALL USER mallory\n");
            MessageTypes Update(char enabled, string time) => TypeOf(RequestProcessor.ProcessUpdateOptFileDetails(Request("UPDATE_OPTION_FILES_DETAILS_REQUEST",
                $"<OPTFILE OptFileId=\"{id}\" enableAutoUpdate=\"{enabled}\" updateTime=\"{time}\" override_on_license_server=\"1\"/>"), null));

            Assert.Equal(MessageTypes.ErrorMessage, Update('1', "noon"));
            Assert.Equal(MessageTypes.Success, Update('1', "02:30"));
            Assert.Equal(MessageTypes.Success, Update('0', ""));
        }
    }
}
