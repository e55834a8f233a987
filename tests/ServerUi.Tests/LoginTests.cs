/*
 * Exercises the login paths end to end against the shared test server. Unreadable requests go
 * straight to a new UIListener's AnalyzeMessage, while form settings, authentication and logout
 * call RequestProcessor's static jobs directly with an explicit ACL flag. The authentication tests
 * first create their user through AddUser, which runs the add-user job, so the password is stored
 * exactly as the server stores it. All tests share one database and the customer's in-memory
 * LoginSessions, so every test works on a user name from Unique to stay clear of the others.
 * ReportsTests also calls AddUser.
 */
using System.Xml;
using BravaTia.Server;
using BravaTia.Server.Listeners;
using BravaTia.Server.Logic;
using BravaTia.Shared.Enums;
using Xunit;

namespace ServerUi.Tests
{
    // Login and the error replies: the listener's own AnalyzeMessage for requests it cannot read (answered before the
    // licence gate), and the login jobs UIListener.PerformRequest hands to RequestProcessor after the gate.
    [Collection("server")]
    public class LoginTests : UiJobTest
    {
        /// <summary>
        /// The "server" collection makes every class in it share one ServerFixture, and xUnit does
        /// not run those classes in parallel with each other.
        /// </summary>
        public LoginTests(ServerFixture server) : base(server) { }

        /// <summary>
        /// The first case is well-formed XML with an unknown type; the second loses its closing
        /// '&gt;' and cannot be parsed. Both must come back as the same error reply.
        /// </summary>
        [Theory]
        [InlineData("<ULM><MESSAGE type=\"NO_SUCH_MESSAGE_TYPE\"/></ULM>")]
        [InlineData("<ULM><MESSAGE type=\"USERS_LIST_REQUEST\"></ULM")]
        public void UnknownTypeOrMalformedRequest_GetsTheErrorReply(string message)
        {
            // Calling the listener itself, not RequestProcessor, tests the reply the listener
            // builds on its own before any job runs.
            var reply = new UIListener().AnalyzeMessage(message, SenderIP, Customer, false, null);

            var doc = Xml(reply.ResponseString);
            // The text is the generic "Server Error" in both cases, so the reply does not reveal
            // whether parsing or the type lookup failed.
            Assert.Equal("Server Error", doc.SelectSingleNode("/ULM/MESSAGE").InnerText);
            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(reply.ResponseString));
        }

        [Fact]
        public void GetLoginFormSettings_WithoutAcl_SkipsTheLoginForm()
        {
            // With the ACL flag false, the reply tells the UI that no login is needed instead of
            // describing a login form.
            var reply = RequestProcessor.ProcessGetLoginFormSettings(Request("GET_LOGIN_FORM_SETTINGS_REQUEST"), false, SenderIP);

            Assert.Equal(MessageTypes.LogInNotRequiredResponse, TypeOf(reply));
        }

        [Fact]
        public void UserAuthenticate_RightPasswordOpensASession_LogoutEndsIt()
        {
            // A fresh unique name means the add-user job cannot collide with a user left by
            // another test in the shared database.
            string name = Unique("login");
            AddUser(name, "Secret#123");

            // The reply is parsed into an XmlDocument so the SESSIONID element can be read back.
            var reply = Xml(RequestProcessor.ProcessUserAuthentication(
                Request("USER_AUTHENTICATE_REQUEST", $"<NAME>{name}</NAME><PWD>Secret#123</PWD>"), SenderIP));

            Assert.Equal(MessageTypes.UserAuthenticationResult, TypeOf(reply.OuterXml));
            // The text is trimmed because GetById below matches the exact id string.
            string sessionId = reply.SelectSingleNode("/ULM/SESSIONID").InnerText.Trim();
            // Looking the id up in the customer's LoginSessions shows that the session was
            // registered on the server, not just returned in the reply.
            var session = CustomerMapper.Map[Customer].LoginSessions.GetById(sessionId);
            Assert.NotNull(session);
            Assert.Equal(name, session.SessionUser.UserName);

            // Logout runs with ACL on, since without ACL it is refused (see
            // Logout_WithoutAcl_HasNoMeaning).
            var logout = RequestProcessor.ProcessUserLogout(Request("LOGOUT_REQUEST", $"<SESSION sessionId=\"{sessionId}\"/>"), true);

            Assert.Equal(MessageTypes.Success, TypeOf(logout));
            // The same id no longer resolves, so logout removed the session from the customer's
            // list.
            Assert.Null(CustomerMapper.Map[Customer].LoginSessions.GetById(sessionId));
        }

        [Fact]
        public void UserAuthenticate_WrongPassword_IsRefusedAndCounted()
        {
            string name = Unique("login");
            AddUser(name, "Secret#123");

            // The reply is turned into text so the checks below can search it for SESSIONID.
            var reply = RequestProcessor.ProcessUserAuthentication(
                Request("USER_AUTHENTICATE_REQUEST", $"<NAME>{name}</NAME><PWD>wrong</PWD>"), SenderIP).ToString();

            Assert.DoesNotContain("SESSIONID", reply);
            Assert.Equal(MessageTypes.ErrorMessage, TypeOf(reply));
            // The user is new, so a single wrong password must leave its stored failure counter at
            // exactly 1.
            Assert.Equal("1", Server.Sql($"SELECT LOGIN_FAILURES_COUNT FROM jalderen_users WHERE USER_NAME='{name}'").Trim());
        }

        [Fact]
        public void Logout_WithoutAcl_HasNoMeaning()
        {
            // The session id "x" does not matter: with ACL off the logout is refused before any
            // session is looked up.
            var reply = RequestProcessor.ProcessUserLogout(Request("LOGOUT_REQUEST", "<SESSION sessionId=\"x\"/>"), false);

            Assert.Contains("non-authentication mode", Xml(reply).SelectSingleNode("/ULM/MESSAGE").InnerText);
        }

        // The add-user job (GET_ADD_PAGE_INFORMATION_REQUEST -> ProcessAddUser2Request) stores the user with its
        // password encrypted the server's way.
        internal static void AddUser(string name, string password)
        {
            // All seven PARAMs are filled, with password and repassword equal. The job runs with a
            // null session and ACL off, so no rights are checked.
            var reply = RequestProcessor.ProcessAddUser2Request(Request("GET_ADD_PAGE_INFORMATION_REQUEST",
                "<PARAMETERS>" +
                $"<PARAM name=\"user_name\">{name}</PARAM><PARAM name=\"first_name\">Ann</PARAM><PARAM name=\"last_name\">Lee</PARAM>" +
                $"<PARAM name=\"email\">{name}@example.test</PARAM><PARAM name=\"enabled\">true</PARAM>" +
                $"<PARAM name=\"password\">{password}</PARAM><PARAM name=\"repassword\">{password}</PARAM>" +
                "</PARAMETERS>"), null, false);
            // The assertion makes a caller fail at the point of setup if the user was not stored.
            Assert.Equal(MessageTypes.Success, TypeOf(reply));
        }
    }
}
