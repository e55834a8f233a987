/*
 * Tests of the project-membership, project-list and system-message jobs, which call
 * RequestProcessor directly with requests built by UiJobTest.Request. Each reply is checked by its
 * MESSAGE type or text, and the database is checked through Server.Sql. Every test makes its own
 * projects and users under Unique names, so tests sharing the collection's one database never see
 * each other's rows. AddProject and AddUser create them through the server's own jobs and then
 * look the new ID up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Listeners;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Project members and the system-messages list: the jobs UIListener.PerformRequest hands to RequestProcessor after
    // its licence gate (the project ones also after IsProjectBillingLicensed). The XmlAnalyzer reads these requests
    // under the names UPD_PROJECT (add users), DEL_PROJECT (delete users), SETTINGS (project details) and
    // GetAlertSystemMessages, 015's aliases of the listener's names.
    [Collection("server")]
    public class ProjectsTests : UiJobTest
    {
        /// <summary>
        /// The fixture is the "server" collection's one database and server, shared by all its
        /// tests; nothing is set up per test.
        /// </summary>
        public ProjectsTests(ServerFixture server) : base(server) { }

        [Fact]
        public void AddUsersToProject_TheProjectDetailsListThem()
        {
            string project = AddProject();
            string ann = AddUser(), bob = AddUser();

            // The null session and false flag run the job without ACL; the ACL test below passes a
            // session and true to bring in the rights check.
            var added = RequestProcessor.ProcessAddUsersToProject(Request("ADD_USERS_TO_PROJECT_REQUEST", Members(project, ann, bob)), null, false);

            Assert.Equal(MessageTypes.Success, TypeOf(added));
            var details = Xml(RequestProcessor.ProcessGetProjectDetailsRequest(Request("GET_PROJECT_DETAILS_REQUEST", $"<PROJECTID>{project}</PROJECTID>"), null, false));
            Assert.Equal(MessageTypes.ProjectDetailResponse, TypeOf(details.OuterXml));
            Assert.Equal(project, ((XmlElement)details.SelectSingleNode("/ULM/PROJECT")).GetAttribute("id"));
            // UserIds sorts the ids as numbers, so this expected order rests on ann, created
            // first, having the lower id.
            Assert.Equal(new[] { ann, bob }, UserIds(details));
            // The users request takes the project as a PARAM, unlike the details request's
            // PROJECTID element.
            Assert.Equal(new[] { ann, bob }, UserIds(Xml(RequestProcessor.ProcessGetProjectUsersRequest(Request("GET_PROJECT_USERS_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_id\">{project}</PARAM></PARAMETERS>")))));
        }

        [Fact]
        public void DeleteUserFromProject_TheOtherMemberStays()
        {
            string project = AddProject();
            string ann = AddUser(), bob = AddUser();
            Assert.Equal(MessageTypes.Success, TypeOf(RequestProcessor.ProcessAddUsersToProject(
                Request("ADD_USERS_TO_PROJECT_REQUEST", Members(project, ann, bob)), null, false)));

            var deleted = RequestProcessor.ProcessDeleteUsersFromProject(Request("DELETE_USER_FROM_PROJECT_REQUEST", Members(project, ann)), null, false);

            Assert.Equal(MessageTypes.Success, TypeOf(deleted));
            // Sql returns one line per row, so equality with bob alone shows that exactly one
            // membership row is left.
            Assert.Equal(bob, Server.Sql($"SELECT USER_ID FROM jalderen_projects_users WHERE PROJECT_ID={project}").Trim());
            var users = Xml(RequestProcessor.ProcessGetProjectUsersRequest(Request("GET_PROJECT_USERS_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_id\">{project}</PARAM></PARAMETERS>")));
            Assert.Equal(new[] { bob }, UserIds(users));
        }

        // A user id that does not exist stops the whole request: none of the listed users is added. A project that
        // does not exist, or a request without PROJECTID, gets the error reply.
        [Fact]
        public void ProjectMembers_UnknownUserOrProject_ChangesNothing()
        {
            string project = AddProject();
            string ann = AddUser();

            // The unknown id comes after ann, yet the count below stays 0: ann is not added
            // either.
            var unknownUser = RequestProcessor.ProcessAddUsersToProject(Request("ADD_USERS_TO_PROJECT_REQUEST", Members(project, ann, "999999")), null, false);
            Assert.Equal("Failed to add users to Project", Message(unknownUser));
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_projects_users WHERE PROJECT_ID={project}").Trim());

            Assert.Equal("Failed to add users to Project", Message(RequestProcessor.ProcessAddUsersToProject(
                Request("ADD_USERS_TO_PROJECT_REQUEST", Members("999999", ann)), null, false)));
            Assert.Equal("Failed to delete users from Project", Message(RequestProcessor.ProcessDeleteUsersFromProject(
                Request("DELETE_USER_FROM_PROJECT_REQUEST", Members("999999", ann)), null, false)));
            // A request without a body, so it carries no PROJECTID.
            Assert.Equal("Failed to process project details. See log for more information", Message(
                RequestProcessor.ProcessGetProjectDetailsRequest(Request("GET_PROJECT_DETAILS_REQUEST"), null, false)));
        }

        // With ACL on, adding and removing members needs add_project_members / remove_project_members.
        [Fact]
        public void ProjectMembers_WithAcl_UserWithoutTheRights_IsRefused()
        {
            string project = AddProject();
            // A fresh user's session; the same user is also the member the calls try to add and
            // remove.
            var session = RolesTests.Login(Unique("norights"));
            string member = session.SessionUser.ID.ToString();

            Assert.Equal("You do not have permissions to add users to projects", Message(RequestProcessor.ProcessAddUsersToProject(
                Request("ADD_USERS_TO_PROJECT_REQUEST", Members(project, member)), session, true)));
            Assert.Equal("You do not have permissions to remove users from projects", Message(RequestProcessor.ProcessDeleteUsersFromProject(
                Request("DELETE_USER_FROM_PROJECT_REQUEST", Members(project, member)), session, true)));
            // Neither refused call left a membership row.
            Assert.Equal("0", Server.Sql($"SELECT COUNT(*) FROM jalderen_projects_users WHERE PROJECT_ID={project}").Trim());
        }

        // GET_SYS_MESSAGES lists the console alerts (ConsoleAlertHelper, as the server's checks add them) delivered
        // after start_time; alerts of a licence server in the caller's denied list are left out, alerts of no server
        // are not.
        [Fact]
        public void SystemMessages_ListsTheAlerts_LeavesOutDeniedServers()
        {
            // The returned server's ID is what goes into the denied list below.
            var denied = StoredUsage.AddServer(Unique("lm-sys-"), "syshost", 27000);
            string general = Unique("general"), ofDenied = Unique("denied");
            // A null server makes an alert that belongs to no licence server.
            ConsoleAlertHelper.AddConsoleAlert(null, general, "no server", AlertSeverity.Warning, AlertSource.Internal);
            ConsoleAlertHelper.AddConsoleAlert(denied, ofDenied, "on a denied server", AlertSeverity.Alert, AlertSource.Internal);

            // An empty denied list hides nothing.
            var all = Titles(RequestProcessor.ProcessAlertSystemMessagesRequest(Request("GET_SYS_MESSAGES_REQUEST"), new List<int>()));
            Assert.Contains(general, all);
            Assert.Contains(ofDenied, all);

            var filtered = Titles(RequestProcessor.ProcessAlertSystemMessagesRequest(Request("GET_SYS_MESSAGES_REQUEST"), new List<int> { denied.ID }));
            Assert.Contains(general, filtered);
            Assert.DoesNotContain(ofDenied, filtered);

            // start_time is an hour ahead of now in Date2Num's numeric form, so the alerts just
            // added fall before it.
            double later = BravaTia.Shared.Tools.Date2Num(DateTime.UtcNow.AddHours(1), true);
            var afterThem = Titles(RequestProcessor.ProcessAlertSystemMessagesRequest(Request("GET_SYS_MESSAGES_REQUEST",
                $"<PARAMETERS><PARAM name=\"start_time\">{later}</PARAM></PARAMETERS>"), new List<int>()));
            Assert.DoesNotContain(general, afterThem);
        }

        // The admin API's projects list (SoapBuilder): a project stands under its own name and comes through no group.
        [Fact]
        public void ProjectsList_ThroughTheAdminApi_ShowsTheProjectsName()
        {
            string name = Server.Sql($"SELECT NAME FROM jalderen_projects WHERE ID={AddProject()}").Trim();

            // This job takes a SoapAnalyzer around a request object and replies with a data
            // contract, not XML, hence the cast.
            var reply = (BravaTia.Server.Services.DataContracts.ProjectsListResponse)RequestProcessor.ProcessProjectsListRequest(new SoapAnalyzer(
                new BravaTia.Server.VO.ProjectsListRequest { ProjectName = name, ShowDisabled = true, MessageType = MessageTypes.PROJECTS_LIST_REQUEST }, null));
            // The project name is unique, so filtering by it should leave exactly one project;
            // ShowDisabled keeps it in the list whatever its enabled state.
            var project = Assert.Single(reply.Projects);
            Assert.Equal(name, project.Name);
            Assert.Null(project.AssociatedGroupName);
        }

        private string AddProject()
        {
            string name = Unique("proj");
            // The reply is only checked for not being an error; the new ID comes from the lookup
            // by name below.
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(RequestProcessor.ProcessAddProjectRequest(Request("ADD_PROJECT_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_name\">{name}</PARAM><PARAM name=\"enabled\">true</PARAM></PARAMETERS>"), null, false)));
            return Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{name}'").Trim();
        }

        private string AddUser()
        {
            string name = Unique("member");
            LoginTests.AddUser(name, "Pw#45678");
            // The user's ID is read back by its unique name, as the add call returns nothing the
            // test uses.
            return Server.Sql($"SELECT ID FROM jalderen_users WHERE USER_NAME='{name}'").Trim();
        }

        /// <summary>
        /// For example, Members("7", "3", "4") gives
        /// &lt;PROJECTID&gt;7&lt;/PROJECTID&gt;&lt;USERS&gt;&lt;USERID&gt;3&lt;/USERID&gt;&lt;USERID&gt;4&lt;/USERID&gt;&lt;/USERS&gt;.
        /// </summary>
        private static string Members(string project, params string[] users)
            => $"<PROJECTID>{project}</PROJECTID><USERS>" + string.Concat(users.Select(u => $"<USERID>{u}</USERID>")) + "</USERS>";

        /// <summary>
        /// The //USERS/USER path finds users anywhere in the reply, so the details reply and the
        /// users reply both work; int.Parse throws on an id that is not a number.
        /// </summary>
        private static string[] UserIds(XmlDocument reply)
            => reply.SelectNodes("//USERS/USER").Cast<XmlElement>().Select(u => u.GetAttribute("id")).OrderBy(int.Parse).ToArray();

        /// <summary>
        /// The refusal and failure texts the tests compare are MESSAGE's inner text.
        /// </summary>
        private static string Message(object reply) => Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText;

        /// <summary>
        /// Each Alert's message attribute holds the unique string passed second to AddConsoleAlert,
        /// which is what the test looks for.
        /// </summary>
        private static List<string> Titles(object reply)
            => Xml(reply).SelectNodes("//Alert").Cast<XmlElement>().Select(a => a.GetAttribute("message")).ToList();
    }
}
