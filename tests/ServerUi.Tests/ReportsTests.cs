using System;
using System.Collections.Generic;
using System.Xml;
using BravaTia.Server;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Projects, reports and licence-session jobs UIListener.PerformRequest hands to RequestProcessor after its
    // licence gate (and, for projects, after the project-billing licence flag), without ACL.
    [Collection("server")]
    public class ReportsTests : UiJobTest
    {
        public ReportsTests(ServerFixture server) : base(server) { }

        [Fact]
        public void Projects_AddListDelete()
        {
            string name = Unique("proj");
            var added = RequestProcessor.ProcessAddProjectRequest(Request("ADD_PROJECT_REQUEST",
                $"<PARAMETERS><PARAM name=\"project_name\">{name}</PARAM><PARAM name=\"enabled\">true</PARAM></PARAMETERS>"), null, false);
            Assert.NotEqual(MessageTypes.ErrorMessage, TypeOf(added));
            string id = Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{name}'").Trim();
            Assert.NotEqual("", id);

            Assert.Contains(name, RequestProcessor.ProcessProjectsListRequest(Request("PROJECTS_LIST_REQUEST",
                "<PARAMETERS><PARAM name=\"show_disabled\">true</PARAM></PARAMETERS>")).ToString());

            var deleted = RequestProcessor.ProcessDeleteProjectsRequest(Request("DELETE_PROJECTS_REQUEST", $"<ID>{id}</ID>"), null, false);
            Assert.Equal(MessageTypes.Success, TypeOf(deleted));
            Assert.Equal("", Server.Sql($"SELECT ID FROM jalderen_projects WHERE NAME='{name}'").Trim());
        }

        [Fact]
        public void Denials_EmptyPeriod_GivesAnEmptyReport()
        {
            var reply = RequestProcessor.ProcessDenialsRequest(Request("DENIALS_REQUEST",
                "<PARAMETERS><PARAM name=\"start_time\">2001,1,1,0,0,0</PARAM><PARAM name=\"end_time\">2001,1,2,0,0,0</PARAM></PARAMETERS>"),
                false, new List<int>());

            Assert.Equal(MessageTypes.Denials, TypeOf(reply));
        }

        [Fact]
        public void CloseApplication_NoSuchLicenseInUse_IsAlreadyReleased()
        {
            string user = Unique("closer");
            LoginTests.AddUser(user, "Pw#45678");

            var reply = RequestProcessor.ProcessCloseApplicationRequest(Request("CLOSE_APPLICATION_REQUEST",
                $"<PARAMETERS><PARAM name=\"username\">{user}</PARAM><PARAM name=\"workstation\">ws1</PARAM>" +
                "<PARAM name=\"server\">27000@lm1</PARAM><PARAM name=\"vendor\">adskflex</PARAM><PARAM name=\"feature\">acad</PARAM></PARAMETERS>"));

            Assert.StartsWith("The license was already released", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }
    }
}
