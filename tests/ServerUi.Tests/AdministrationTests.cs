/*
 * Tests that call RequestProcessor's user, group and configuration handlers directly with built
 * requests. Each test checks the reply's message type or text, then reads the database through
 * Server.Sql to confirm the effect. The ids needed for later requests come from those queries, so
 * each add must succeed before its list, remove or delete step runs.
 */
using System.Xml;
using BravaTia.Server;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Users, groups and the server configuration: the jobs UIListener.PerformRequest hands to RequestProcessor
    // after its licence gate, without ACL (session null, useACL false: the listener's state when use_acl is False).
    [Collection("server")]
    public class AdministrationTests : UiJobTest
    {
        public AdministrationTests(ServerFixture server) : base(server) { }

        [Fact]
        public void Users_AddListRemove()
        {
            string name = Unique("user");
            LoginTests.AddUser(name, "Pw#45678");
            // The remove request takes the numeric id rather than the name, so it is read from
            // jalderen_users; an empty result means the add stored no row.
            string id = Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{name}'").Trim();
            Assert.NotEqual("", id);

            // DISPLAY_DISABLED true lists disabled users as well, so this check holds whatever
            // state the new user is in.
            var list = RequestProcessor.ProcessFullUsersListRequest(Request("FULL_USERS_LIST_REQUEST", "<DISPLAY_DISABLED value=\"true\"/>"));
            Assert.Contains(name, list);

            var removed = RequestProcessor.ProcessRemoveUserRequest(Request("REMOVE_USER_REQUEST", $"<USER id=\"{id}\"/>"));
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(removed));
            // The second list leaves disabled users out, so a removal that only disables the user
            // still drops the name here.
            Assert.DoesNotContain(name, RequestProcessor.ProcessFullUsersListRequest(Request("FULL_USERS_LIST_REQUEST", "<DISPLAY_DISABLED value=\"false\"/>")));
        }

        [Fact]
        public void Users_AddTwiceIsRefused()
        {
            string name = Unique("user");
            LoginTests.AddUser(name, "Pw#45678");

            var again = RequestProcessor.ProcessAddUser2Request(Request("GET_ADD_PAGE_INFORMATION_REQUEST",
                $"<PARAMETERS><PARAM name=\"user_name\">{name}</PARAM></PARAMETERS>"), null, false);

            // The reply text is compared exactly, so any change to that message's wording fails
            // this test.
            Assert.Equal("User " + name + " already exists", Xml(again).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        [Fact]
        public void Groups_AddListDelete()
        {
            string name = Unique("group");
            var added = RequestProcessor.ProcessAddGroup2Request(Request("ADD_GROUP2_REQUEST",
                $"<PARAMETERS><PARAM name=\"group_name\">{name}</PARAM></PARAMETERS>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(added));
            string id = Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{name}'").Trim();
            Assert.NotEqual("", id);

            Assert.Contains(name, RequestProcessor.ProcessGroupsListRequest(Request("GROUPS_LIST_REQUEST", "<DISPLAY_DISABLED value=\"true\"/>")));

            var deleted = RequestProcessor.ProcessDeleteGroup2(Request("DELETE_GROUP2_REQUEST", $"<ID>{id}</ID>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(deleted));
            // The query keeps only rows with IS_VALID='1', so the test passes whether delete
            // removes the row or only marks it invalid.
            Assert.Equal("", Server.Sql($"SELECT ID FROM jalderen_groups WHERE NAME='{name}' AND IS_VALID='1'").Trim());
        }

        // UPDATE_BRAVATIA_CONFIG stores the value; the configuration export (GET_EXPORT_CONFIGURATION, the same
        // ProcessGetBasicConfig without the licensing part) reads it back. GET_BASIC_CONFIG itself also writes the
        // product licence's feature counts, which an unlicensed server does not have.
        [Fact]
        public void Config_UpdateThenExport_RoundTrip()
        {
            var update = RequestProcessor.ProcessUpdateConfig(Request("UPDATE_BRAVATIA_CONFIG_REQUEST",
                "<CONFIG name=\"fetch_file_timeout\" type=\"System.Int32\" value=\"75\" category=\"6\"/>"), false, null, true);
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(update));
            // The value 75 is checked twice: once as the stored text in jalderen_config, and again
            // below as the export's value attribute.
            Assert.Equal("75", Server.Sql("SELECT CONFIG_VAL FROM jalderen_config WHERE CONFIG_NAME='fetch_file_timeout'").Trim());

            var config = Xml(RequestProcessor.ProcessGetExportConfig(
                Request("GET_EXPORT_CONFIGURATION_REQUEST", attributes: "export_request=\"true\""), false, null));

            // The XPath matches any element named fetch_file_timeout anywhere in the export, so
            // the test does not depend on how entries are nested.
            var node = (XmlElement)config.SelectSingleNode("//*[@name='fetch_file_timeout']");
            Assert.NotNull(node);
            Assert.Equal("75", node.GetAttribute("value"));
        }
    }
}
