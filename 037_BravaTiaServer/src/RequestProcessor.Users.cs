/*
 * Handles user, role and security-setting requests. It edits ACL roles, changes passwords for a
 * named user or for the logged-in user, logs users out, authenticates logins, and reads or writes
 * the security configuration. Every public handler catches its own exceptions and turns them into
 * an error reply built by XMLBuilder or ResponseBuilder. Authentication runs in a fixed order: it
 * resolves a second-phase authentication ID, runs the email-settings precheck, takes the
 * trusted-login branch, looks up the user, checks the active and blocked flags, and then either
 * answers the first phase, skips the password for ID -1, or calls CheckPassword. Two static values
 * are shared across calls: the UserAuthentication dictionary, which CreateUserAuthenticationObject
 * fills, and _newAdminID, which IsUserNotNewAdmin and UpdateSecuritySettings reset to -99.
 * Passwords are checked by encrypting the supplied text with cTripleDES and comparing the result
 * with the stored string.
 */
using System;
using System.Threading;
using log4net;
using Newtonsoft.Json;
using NHibernate;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.Resources;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using User = BravaTia.Server.DAL.Domain.User;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Process Edit Role

        /// <summary>
        /// Edits a role's name and description after checking the edit_role permission for the
        /// session. Only non-blank values overwrite the stored fields. The name is stored trimmed
        /// and lower-cased, so "  Editors " becomes "editors", while the description is only
        /// trimmed.
        /// </summary>
        public static string ProcessEditRole(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            // The reply starts as success, and each failure branch overwrites it, so any path that
            // ends without an error returns success.
            string sMsg = XMLBuilder.BuildSuccessMessage();
            try
            {
                if (CheckPermissionAllowed("edit_role", session, useACL))
                {
                    // A role ID of -1 is rejected before any repository is created or queried.
                    int roleID = analyzer.GetACLEditRoleID();
                    if (roleID != -1)
                    {
                        var roleRepository = new RoleRepository(analyzer.CustomerName);
                        Role role = roleRepository.GetById(roleID);
                        if (role != null)
                        {
                            string sNewRoleName = analyzer.GetACLEditRoleName();
                            string sNewRoleDesc = analyzer.GetACLEditRoleDescription();
                            // Blank or whitespace-only input keeps the current value, so a caller
                            // can change just the description. If the analyzer returned null here,
                            // Trim would throw and the catch below would return the generic
                            // failure.
                            if (sNewRoleName.Trim() != "")
                            {
                                role.Name = sNewRoleName.Trim().ToLower();
                            }
                            if (sNewRoleDesc.Trim() != "")
                            {
                                role.Description = sNewRoleDesc.Trim();
                            }
                            // Update runs even when both inputs were blank, which writes the role
                            // back unchanged.
                            roleRepository.Update(role);
                        }
                        else
                        {
                            sMsg = XMLBuilder.BuildErrorMessage("Failed to edit role");
                            _logger.Error("Failed to edit role because role with " + roleID + " not exist");
                        }
                    }
                    else
                    {
                        sMsg = XMLBuilder.BuildErrorMessage("Failed to edit role");
                        _logger.Error("Failed to edit role because role id is -1");
                    }
                }
                else
                {
                    // A denied request returns at once instead of going through sMsg. Reading
                    // session.SessionUser assumes a non-null session; a null one would throw and
                    // end in the catch with "Failed to edit role".
                    _logger.Error($"User {session.SessionUser.UserName} does not have permissions to edit Roles info. Request is denied");
                    return XMLBuilder.BuildErrorMessage("You do not have permissions to edit Roles info.");
                }
            }
            catch (Exception ex)
            {
                sMsg = XMLBuilder.BuildErrorMessage("Failed to edit role");
                _logger.Error("Failed to edit role", ex);
            }
            return sMsg;
        }
        #endregion

        #region Process Edit ADmin Login

        /// <summary>
        /// Sets a new password for the user named in the request. The user lookup, the optional ACL
        /// permission check and the update all share one NHibernate session and transaction. The
        /// transaction is committed after UpdateAdminPassword on both the permitted and non-ACL
        /// paths, including when that helper returned an error reply without changing anything.
        /// </summary>
        public static string ProcessEditAdminLogin(XmlAnalyzer analyzer, bool useACL, LoginSession login)
        {
            string sMsg = XMLBuilder.BuildSuccessMessage();
            try
            {
                // The name is lower-cased before it is checked and trimmed, so " Admin " is looked
                // up as "admin".
                string sAdminLogin = analyzer.GetAdminLoginName().ToLower();
                if (sAdminLogin.Trim() != "")
                {
                    var userRepository = new UserRepository(analyzer.CustomerName);
                    // Disposing the session and transaction without a commit rolls back the
                    // NHibernate transaction. That is what happens when permission is denied, the
                    // user is missing or an exception occurs.
                    using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        using (var transaction = session.BeginTransaction())
                        {
                            User userLogin = userRepository.GetByUserName(sAdminLogin.Trim(), false, false, session, _logger);
                            if (userLogin != null)
                            {
                                if (useACL)
                                {
                                    // The permission is checked for the requesting login's user,
                                    // not for the target user. It is read through the same
                                    // ISession, so it sees the data inside the open transaction.
                                    if (ResourceManager.ResourcePermitted("user_change_password", Convert.ToInt32(login.SessionUser.ID), session) == ACLPermissionType.Allow)
                                    {
                                        sMsg = UpdateAdminPassword(analyzer, session, userLogin);
                                        transaction.Commit();
                                    }
                                    else
                                    {
                                        sMsg = XMLBuilder.BuildErrorMessage("Failed to change user passowrd");
                                        _logger.Error("Failed to change user passowrd because user with id " + userLogin.ID + " don't have permission");
                                    }
                                }
                                else
                                {
                                    sMsg = UpdateAdminPassword(analyzer, session, userLogin);
                                    transaction.Commit();
                                }
                            }
                            else // user name not exist
                            {
                                sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit Admin Login");
                                _logger.Error("Failed to Edit Admin Login because user login with the name " + sAdminLogin.Trim() + " not exist");
                            }
                        }
                    }
                }
                else
                {
                    sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit Admin Login");
                    _logger.Error("Failed to Edit Admin Login because user login name is empty string");
                }
            }
            catch (Exception ex)
            {
                sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit Admin Login");
                _logger.Error("Failed to Edit Admin Login", ex);
            }
            return sMsg;
        }

        /// <summary>
        /// Checks that the new password is non-blank and equal to the retyped one, comparing both
        /// after trimming. It then stores the cTripleDES encryption of the untrimmed new text and
        /// calls Update on the caller's session, leaving the commit to the caller. For example,
        /// "abc " and "abc" count as a match, but the stored value is the encryption of "abc " with
        /// its trailing space.
        /// </summary>
        private static string UpdateAdminPassword(XmlAnalyzer analyzer, ISession session, User userLogin)
        {
            string sMsg = "";
            string sNewPWD = analyzer.GetAdminLoginPWD();
            if (sNewPWD.Trim() != "")
            {
                string sRePWD = analyzer.GetAdminLoginRePWD();
                if (sNewPWD.Trim() == sRePWD.Trim())
                {
                    userLogin.Password = sNewPWD;
                    userLogin.Password = cTripleDES.Encrypt(userLogin.Password);
                    userLogin.Update(session);
                    sMsg = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit Admin Login because the Repassword is not equal to the password");
                    _logger.Error("Failed to Edit Admin Login because the Repassword is not equal to the password");
                }
            }
            else
            {
                sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit Admin Login because no password was given");
                _logger.Error("Failed to Edit Admin Login because no password was given");
            }
            return sMsg;
        }
        #endregion

        #region Process Edit Regular User Login

        /// <summary>
        /// Lets the logged-in user change their own password. The user is loaded by the session's
        /// user ID, and the old password from the PWD node must match. NEWPWD must be non-blank and
        /// equal REPWD, both compared after trimming. The encryption of the trimmed new password is
        /// saved, and the transaction commits only on that success path.
        /// </summary>
        public static string ProcessEditRegularUserLogin(XmlAnalyzer analyzer, LoginSession loginSession)
        {
            string sMsg = XMLBuilder.BuildSuccessMessage();
            try
            {
                //Get the user id from session
                if (loginSession != null)
                {
                    using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                    {
                        using (var transaction = session.BeginTransaction())
                        {
                            var userRepository = new UserRepository(analyzer.CustomerName);
                            // Reading .Value on the session user's nullable ID throws if it has no
                            // value, and the catch below turns that into "Failed to Edit User
                            // Login".
                            User user = userRepository.GetById((int)loginSession.SessionUser.ID.Value, true, session, true);
                            if (user != null)
                            {
                                // The old password is checked by encrypting the trimmed input and
                                // comparing it with the trimmed stored value. This works only
                                // because encrypting the same text yields the same string.
                                string sOldPassword = analyzer.GetRegularUserNode("PWD");
                                // Check if old password is valid
                                if (user.Password.Trim() == BravaTia.Shared.cTripleDES.Encrypt(sOldPassword.Trim()))
                                {
                                    string sNewPassword = analyzer.GetRegularUserNode("NEWPWD");
                                    string sNewRePWD = analyzer.GetRegularUserNode("REPWD");
                                    if (sNewPassword.Trim() != "")
                                    {
                                        if (sNewPassword.Trim() == sNewRePWD.Trim())
                                        {
                                            user.Password = BravaTia.Shared.cTripleDES.Encrypt(sNewPassword.Trim());
                                            user.Update(session);
                                            transaction.Commit();
                                        }
                                        else
                                        {
                                            sMsg = XMLBuilder.BuildErrorMessage("New password and confirm password do not match");
                                            _logger.Error("Failed to Edit User because password and rePassword are not match");
                                        }
                                    }
                                    else
                                    {
                                        sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit User because password Cannot be empty string");
                                        _logger.Error("Failed to Edit User because password Cannot be empty string");
                                    }
                                }
                                else
                                {
                                    sMsg = XMLBuilder.BuildErrorMessage("Password is incorrect");
                                    _logger.Error("Failed to Edit User because Password is incorrect");
                                }
                            }
                            else
                            {
                                // This branch is reached when no user matches the session's user
                                // ID. The log line reads loginSession.SessionID, so a null
                                // SessionID would throw here and end in the catch.
                                sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit User because User name or Password is incorrect");
                                _logger.Error("Failed to Edit User because user with session id " + loginSession.SessionID.Trim() + " not exist");
                            }
                        }
                    }
                }
                else
                {
                    sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit User because session does not exist");
                    _logger.Error("Failed to Edit User because session does not exist");
                }
            }
            catch (Exception ex)
            {
                sMsg = XMLBuilder.BuildErrorMessage("Failed to Edit User Login");
                _logger.Error("Failed to Edit User Login", ex);
            }
            return sMsg;
        }
        #endregion

        #region Process User Logout

        /// <summary>
        /// In ACL mode, removes the request's session ID from the customer's login session
        /// collection returned by GetLoginSessions. The reply is success even when the request
        /// carried no session ID; that case is only logged. Outside ACL mode the call always
        /// returns an error reply.
        /// </summary>
        public static string ProcessUserLogout(XmlAnalyzer analyzer, bool useACL)
        {
            string sMsg;
            try
            {
                if (useACL)
                {
                    SessionRefresh sessionRefresh = analyzer.GetSession(_logger);
                    if (sessionRefresh.SessionID != null)
                    {
                        GetLoginSessions(analyzer).Remove(sessionRefresh.SessionID);
                    }
                    else
                    {
                        _logger.Error("Session does not exist");
                    }
                    sMsg = XMLBuilder.BuildSuccessMessage();
                }
                else // not ACL environment
                {
                    sMsg = XMLBuilder.BuildErrorMessage("System is in non-authentication mode. Logout has no meaning in this case");
                }
            }
            catch (Exception ex)
            {
                sMsg = XMLBuilder.BuildErrorMessage("User logout failed");
                _logger.Error("Failed Logout User", ex);
            }
            return sMsg;
        }
        #endregion

        #region Process User Authentication

        /// <summary>
        /// Entry point for every login attempt; it returns a response object built for the
        /// analyzer's protocol. showGenericMessage is passed as true for non-web requests.
        /// Unexpected exceptions give ERROR_USER_NOT_EXIST and delay the reply by
        /// FailedLoginTimeout.
        /// </summary>
        public static object ProcessUserAuthentication(IAnalyzer analyzer, string senderIP)
        {
            object sMsg;
            try
            {
                var request = analyzer.GetUserAuthenticationRequest();
                // This must run before the log line and FindUser. In a second-phase request, the
                // user name comes from the stored authentication object, replacing whatever name
                // the request carried.
                SetRequestUserForSecondPhaseAuthentication(request);
                _logger.DebugFormatEx($"New authentication request using {(request.TrustedAuthentication ? "Windows trusted authentication" : $"BravaTia authentication for user {request.UserName}" + (request.TwoPhaseAuthentication ? ", phase 1" : string.Empty))}");

                // Only two-phase, non-web requests are refused here. The check runs before any
                // user lookup, so this reply is the same whether or not the user exists.
                if (FailLoginOnEmailSettingMissing(analyzer, request))
                {
                    return GenerateUserAuthenticationErrorResponse(analyzer, null, MessageErrorCodes.ERROR_EMAIL_SETTINGS_MISSING, showGenericMessage: false);
                }
                if (request.TrustedAuthentication)
                {
                    // Trusted logins skip the password, block and two-phase handling below
                    // entirely.
                    return ProcessUserAuthenticationForTrustedAuthentication(analyzer, senderIP, request);
                }
                var user = FindUser(request.UserName, analyzer, _logger);
                if (user != null)
                {
                    _logger.DebugFormatEx($"Found user requesting authentication in DB: {user.UserName}");
                }
                // The checks run in order: inactive, then blocked (permanent or temporary), then
                // the two-phase first stage, then the ID -1 case, and finally the password.
                if (user != null)
                {
                    if (IsUserNotValid(user))
                    {
                        sMsg = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_USER_IS_NOT_ACTIVE, showGenericMessage: !request.WebAuthentication);
                    }
                    else
                    {
                        // The blocked check comes before the password check, so a blocked user's
                        // wrong guesses do not reach CheckPassword and do not raise the failure
                        // counter.
                        if (IsUserBlocked(user, out var messageErrorCode))
                        {
                            sMsg = GenerateUserAuthenticationErrorResponse(analyzer, user, messageErrorCode.Value, showGenericMessage: !request.WebAuthentication);
                        }
                        else if (request.TwoPhaseAuthentication)
                        {
                            // The first phase does not check the password. The password is checked
                            // later, when the client returns with the AuthenticationID from this
                            // reply.
                            sMsg = GenerateResponseForFirstStageAuthentication(analyzer, user, request);
                        }
                        else if (user.ID == -1)
                        {
                            // A user whose ID is -1 gets a session with no password check and no
                            // failure counting.
                            sMsg = GenerateSessionResponse(analyzer, senderIP, user);
                        }
                        else if (CheckPassword(user, request.Password, analyzer, out messageErrorCode))
                        {
                            // CheckPassword also updates the stored failure counter and block
                            // state, and it sets messageErrorCode for the else branch.
                            sMsg = GenerateResponseForSuccessfulAuthentication(analyzer, senderIP, user, request);
                        }
                        else
                        {
                            sMsg = GenerateUserAuthenticationErrorResponse(analyzer, user, messageErrorCode.Value, showGenericMessage: !request.WebAuthentication);
                        }
                    }
                }
                else // this user name not exist
                {
                    // user is always null here. A two-phase request gets ERROR_INVALID_USERNAME
                    // and a single-phase request gets ERROR_USER_NOT_EXIST.
                    sMsg = GenerateUserAuthenticationErrorResponse(analyzer, user,
                        request.TwoPhaseAuthentication ? MessageErrorCodes.ERROR_INVALID_USERNAME : MessageErrorCodes.ERROR_USER_NOT_EXIST, 
                        showGenericMessage: !request.WebAuthentication);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Login Failed", ex);
                sMsg = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.ERROR_USER_NOT_EXIST, "Login Failed");
                // The sleep blocks the request thread before the failure reply is returned.
                Thread.Sleep(FailedLoginTimeout);
            }
            return sMsg;
        }

        /// <summary>
        /// Runs after the password is accepted. It forces a password change if the user has
        /// MustChangePWD '1' and is not the new admin, or if the password has expired. A user with
        /// no email is sent ERROR_EMAIL_MISSING with a fresh authentication ID when the client is
        /// XML or the email settings test passes. Everyone else gets a session.
        /// </summary>
        private static object GenerateResponseForSuccessfulAuthentication(IAnalyzer analyzer, string senderIP, UserHeader user,
            UserAuthenticationRequest request)
        {
            object result;
            // Because of short-circuit evaluation, IsUserNotNewAdmin runs only when MustChangePWD
            // is '1'. It can write to the database, clearing the new admin's flags before
            // IsPasswordExpires is checked.
            if ((user.MustChangePWD == '1' && IsUserNotNewAdmin(user.ID.Value, analyzer)) ||
                IsPasswordExpires(analyzer, user))
            {
                result = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_MUST_CHANGE_PBD, showGenericMessage: !request.WebAuthentication);
            }
            else if (string.IsNullOrWhiteSpace(user.Email) &&
                     (analyzer is XmlAnalyzer || GetEmailSettingsTestResultFromConfig(analyzer)))
            {
                result = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_EMAIL_MISSING, showGenericMessage: !request.WebAuthentication,
                    CreateUserAuthenticationObject(user));
            }
            else
            {
                result = GenerateSessionResponse(analyzer, senderIP, user);
            }
            return result;
        }

        /// <summary>
        /// Answers phase one of a two-phase login. A user with no password gets the missing-email
        /// path, or a temporary password by email followed by ERROR_NO_PASSWORD with an
        /// authentication ID. A user who has a password just gets a user message carrying a new
        /// authentication ID.
        /// </summary>
        private static object GenerateResponseForFirstStageAuthentication(IAnalyzer analyzer, UserHeader user, UserAuthenticationRequest request)
        {
            object result;
            if (string.IsNullOrWhiteSpace(user.Password))
            {
                if (string.IsNullOrWhiteSpace(user.Email))
                {
                    result = UserIsMissingEmail(analyzer, user, request);
                }
                else if (SendTempPassword(analyzer, user.ID.Value, request.MessageType, false).LastSentFailed()) // did not send the email
                {
                    result = CreateEmailNotConfiguredErrorMessage(analyzer, user, !request.WebAuthentication);
                }
                else
                {
                    result = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_NO_PASSWORD, showGenericMessage
                        : !request.WebAuthentication, CreateUserAuthenticationObject(user));
                }
            }
            else // password is not empty
            {
                result = ResponseBuilder.BuildUserMessage(analyzer, user, CreateUserAuthenticationObject(user));
            }
            return result;
        }

        private static object CreateEmailNotConfiguredErrorMessage(IAnalyzer analyzer, UserHeader user, bool showGenericMessage)
        {
            return GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_EMAIL_NOT_CONFIGURED, showGenericMessage);
        }

        /// <summary>
        /// Returns true only when all three conditions hold: the request is two-phase, it is not a
        /// web request, and the configured email test result is false. Web requests never fail
        /// here.
        /// </summary>
        private static bool FailLoginOnEmailSettingMissing(IAnalyzer analyzer, UserAuthenticationRequest request)
        {
            return request.TwoPhaseAuthentication && !request.WebAuthentication && !GetEmailSettingsTestResultFromConfig(analyzer);
        }

        /// <summary>
        /// Only a request that is not marked two-phase and carries a known AuthenticationID has its
        /// UserName replaced. A blank or unknown ID leaves the sent name as it is.
        /// </summary>
        private static void SetRequestUserForSecondPhaseAuthentication(UserAuthenticationRequest request)
        {
            if (!request.TwoPhaseAuthentication &&
                !string.IsNullOrWhiteSpace(request.AuthenticationID) &&
                UserAuthentication.TryGetValue(request.AuthenticationID, out UserAuthenticationObject userAuthenticationObject))
            {
                request.UserName = userAuthenticationObject.UserName;
            }
        }

        /// <summary>
        /// A missing IsValid value counts as inactive, as does '0'; any other character, such as
        /// '1', counts as active.
        /// </summary>
        private static bool IsUserNotValid(UserHeader user)
        {
            return !user.IsValid.HasValue || user.IsValid == '0';
        }

        /// <summary>
        /// A trusted login succeeds only when a matching user is found and IsTrustedDomain passes.
        /// Short-circuit evaluation means the domain is not checked when no user is found. Any
        /// failure is logged, delayed by FailedLoginTimeout and answered with
        /// ERROR_USER_NOT_AUTHENTICATED.
        /// </summary>
        private static object ProcessUserAuthenticationForTrustedAuthentication(IAnalyzer analyzer, string senderIP, UserAuthenticationRequest request)
        {
            object sMsg;
            var user = FindTrustedUser(analyzer, _logger);
            if (user != null && IsTrustedDomain(analyzer,_logger))
            {
                if (IsUserNotValid(user))
                {
                    sMsg = GenerateUserAuthenticationErrorResponse(analyzer, user, MessageErrorCodes.ERROR_USER_IS_NOT_ACTIVE, showGenericMessage: !request.WebAuthentication);
                }
                else
                {
                    sMsg = GenerateSessionResponse(analyzer, senderIP, user);
                }
            }
            else
            {
                string errMessage = GetErrorLoginMessage(analyzer, request, user);
                _logger.ErrorFormatEx($"Login failed: {errMessage}");
                Thread.Sleep(FailedLoginTimeout);
                sMsg = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.ERROR_USER_NOT_AUTHENTICATED, errMessage);
            }
            return sMsg;
        }

        /// <summary>
        /// Builds a mail worker from the customer's email settings and mails the configured To
        /// address a notice naming the user. The ?. operator skips the send when GetMailWorker
        /// returns null. The method returns ERROR_MISSING_EMAIL_FOR_LOGIN whether or not mail was
        /// sent.
        /// </summary>
        private static object UserIsMissingEmail(IAnalyzer analyzer, UserHeader user, UserAuthenticationRequest request)
        {
            string customerName = analyzer.CustomerName;
            EmailSettings emailSettings = BravaTia.Server.Logic.CustomerMapper.Map[customerName].Config.GetEmailSettings();
            MailWorker mailWorkerForTests = MailWorker.GetMailWorker(new MailServerSettings()
            {
                Host = emailSettings.Server,
                Port = emailSettings.Port,
                UserName = emailSettings.User,
                Password = emailSettings.Password,
                EnableSsl = emailSettings.UseSSL
            });
            string message = string.Format(SecurityEmailStrings.MissingEmailBody, "Admin", user.UserName);
            string subject = string.Format(SecurityEmailStrings.MissingEmailSubject, user.UserName);
            mailWorkerForTests?.SendMail(new MailParameters()
            {
                From = emailSettings.From,
                To = emailSettings.To,
                Subject = subject,
                Msg = message
            });
            return GenerateUserAuthenticationErrorResponse(analyzer, user, 
                MessageErrorCodes.ERROR_MISSING_EMAIL_FOR_LOGIN, showGenericMessage: !request.WebAuthentication);
        }

        /// <summary>
        /// A permanent block ('1') is checked first. Otherwise a temporary block lasts 15 minutes
        /// from TemporaryBlockedTime in UTC: set at 10:00, it still blocks at 10:14 but not at
        /// 10:16. A null time compares as false, so it does not block.
        /// </summary>
        private static bool IsUserBlocked(UserHeader user, out MessageErrorCodes? messageErrorCode)
        {
            bool result;
            if (user.IsBlocked == '1')
            {
                messageErrorCode = MessageErrorCodes.ERROR_USER_IS_BLOCKED;
                result = true;
            }
            else if (user.TemporaryBlockedTime > DateTime.UtcNow.AddMinutes(-15))
            {
                messageErrorCode = MessageErrorCodes.ERROR_USER_IS_TEMPORARY_BLOCKED;
                result = true;
            }
            else
            {
                messageErrorCode = null;
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Sends mail only when the email_security_alerts setting is true; it defaults to false if
        /// unset.
        /// </summary>
        private static void SendUserBlockedEmail(IAnalyzer analyzer, UserHeader user)
        {
            if (GetConfigService(analyzer).GetBool("email_security_alerts", false))
            {
                SendEmail(analyzer, string.Format(SecurityEmailStrings.UserBlockedSubject, user.UserName), string.Format(SecurityEmailStrings.UserBlockedBody, user.UserName));
            }
        }

        /// <summary>
        /// Adds a warning to the customer's console alerts, with the system-login source, naming
        /// the blocked user.
        /// </summary>
        private static void AddUserBlockedAlert(UserHeader user, string customerName)
        {
            string alert = user.UserName + " profile was blocked, to release the block you need to reset the user’s profile password.";
            ConsoleAlertHelper.AddConsoleAlert(null, alert, null, AlertSeverity.Warning, AlertSource.SystemLogin, customerName);
        }

        private static void AddUserMissingEmailAlert(string userName, string customerName)
        {
            string alert = userName + " failed to login, user profile is missing email. Please add an email to the user profile.";
            ConsoleAlertHelper.AddConsoleAlert(null, alert, null, AlertSeverity.Warning, AlertSource.SystemLogin, customerName);
        }

        /// <summary>
        /// On a correct password, clears any stored failure count and temporary block. On a wrong
        /// one, adds one to the count, applies the block rules when max_allowed_login_failures is
        /// above zero, and saves the count. The changes go both to the loaded User entity and to
        /// the in-memory header. The return value says whether the password matched, and
        /// messageErrorCode carries the reason when it did not.
        /// </summary>
        private static bool CheckPassword(UserHeader user, string pwd, IAnalyzer analyzer, out MessageErrorCodes? messageErrorCode)
        {
            bool result;
            if (user.Password == cTripleDES.Encrypt(pwd.Trim()))
            {
                // The entity is reloaded and written only when there is something to reset, so a
                // clean account costs no extra update.
                if (user.LoginFailuresCount > 0 || user.TemporaryBlockedTime != null)
                {
                    UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                    User userByID = userRepository.GetById(user.ID.Value, true, true);
                    user.LoginFailuresCount = (userByID.LoginFailuresCount = 0);
                    user.TemporaryBlockedTime = (userByID.TemporaryBlockedTime = null);
                    userRepository.Update(userByID);
                }
                messageErrorCode = null;
                result = true;
            }
            else
            {
                UserRepository userRepository2 = new UserRepository(analyzer.CustomerName);
                User userByID2 = userRepository2.GetById(user.ID.Value, true, true);

                user.LoginFailuresCount++;
                userByID2.LoginFailuresCount = user.LoginFailuresCount;

                int maxLoginFailures = GetMaxAllowedLoginFailures(analyzer);

                // The default code for a wrong password is the same one used for an unknown user
                // name.
                messageErrorCode = MessageErrorCodes.ERROR_USER_NOT_EXIST;

                // With a maximum of zero or less, failures are counted but never lead to a block.
                if (maxLoginFailures > 0)
                {
                    // Trace with a maximum of 3 for a non-admin. Failures 1 and 2 pass this test;
                    // failure 2 is the one flagged as about to be blocked. Failure 3 fails the
                    // test and starts a temporary block with the count set to 3. After that block,
                    // failures 4 and 5 pass, with 5 flagged, and failure 6 becomes a permanent
                    // block.
                    if ((user.TemporaryBlockedTime != null || user.LoginFailuresCount < maxLoginFailures) &&
                        (user.LoginFailuresCount < (maxLoginFailures * 2) || !IsUserInAdminRole(user.ID.Value, analyzer.CustomerName)))
                    {
                        // An admin fails the test at twice the maximum, so an admin is sent back
                        // to a temporary block with the count reset to the maximum instead of
                        // being permanently blocked.
                        if (user.LoginFailuresCount >= (maxLoginFailures * 2) && user.TemporaryBlockedTime != null)
                        {
                            userByID2.IsBlocked = (user.IsBlocked = '1');
                            messageErrorCode = MessageErrorCodes.ERROR_USER_IS_BLOCKED;
                            AddUserBlockedAlert(user, analyzer.CustomerName);
                            SendUserBlockedEmail(analyzer, user);
                        }
                        else if (user.LoginFailuresCount + 1 == maxLoginFailures ||
                                 (user.TemporaryBlockedTime != null &&
                                  (user.LoginFailuresCount + 1) == (maxLoginFailures * 2)))
                        {
                            messageErrorCode = MessageErrorCodes.ERROR_USER_IS_ABOUT_TO_BE_BLOCKED;
                        }
                    }
                    else
                    {
                        // Resetting the count to the maximum makes the second-stage thresholds
                        // count from there once the temporary block expires.
                        userByID2.TemporaryBlockedTime = (user.TemporaryBlockedTime = DateTime.UtcNow);
                        userByID2.LoginFailuresCount = maxLoginFailures;
                        messageErrorCode = MessageErrorCodes.ERROR_USER_IS_TEMPORARY_BLOCKED;
                    }
                }
                userRepository2.Update(userByID2);
                result = false;
            }
            return result;
        }

        private static bool IsUserInAdminRole(int userID, string customerName)
        {
            UserRepository userRepository = new UserRepository(customerName);
            return userRepository.IsUserInAdminRole(userID);
        }

        /// <summary>
        /// Returns true for any user other than _newAdminID. For the new admin it clears the
        /// failure count, the temporary block and the MustChangePWD flag, saves the user, sets
        /// _newAdminID to -99 and returns false, so the reset happens only once.
        /// </summary>
        private static bool IsUserNotNewAdmin(int userID, IAnalyzer analyzer)
        {
            if (_newAdminID != userID)
            {
                return true;
            }
            UserRepository userRepository = new UserRepository(analyzer.CustomerName);
            User user = userRepository.GetById(userID, true, true);
            user.LoginFailuresCount = 0;
            user.TemporaryBlockedTime = null;
            user.MustChangePWD = '0';
            userRepository.Update(user);
            _newAdminID = -99;
            return false;
        }

        /// <summary>
        /// Creates a random GUID key, stores the user's ID, name and email under it in the static
        /// UserAuthentication dictionary, and returns the key.
        /// SetRequestUserForSecondPhaseAuthentication later reads it back from a request's
        /// AuthenticationID.
        /// </summary>
        private static string CreateUserAuthenticationObject(UserHeader user)
        {
            string secretKey = Guid.NewGuid().ToString();
            UserAuthentication[secretKey] = new UserAuthenticationObject(user.ID.Value, user.UserName, user.Email);
            return secretKey;
        }

        private static object GenerateSessionResponse(IAnalyzer analyzer, string senderIP, UserHeader user)
        {
            // The session ID comes from ServerTools.VerifySessionID, which records the login
            // source as LoginViaEasyAdmin, and it goes into the authentication reply.
            string session = ServerTools.VerifySessionID(senderIP, user, SessionCreationSource.LoginViaEasyAdmin, analyzer.CustomerName);
            return ResponseBuilder.BuildUserAuthenticationMessage(analyzer, session, user);
        }

        /// <summary>
        /// Rejects a request that enables the default time zone but leaves the setting blank.
        /// Otherwise it returns the config service's boolean result. GetConfigService is called
        /// outside the try, so its failures are not caught here, while other failures become a
        /// false result.
        /// </summary>
        internal static object UpdateDefaultTimeZoneSettings(SoapAnalyzer analyzer)
        {
            object sMsg = null;
            _logger.Debug("New request for update default time zone settings");
            var configService = GetConfigService(analyzer);
            try
            {
                UpdateDefaultTimeZoneSettingRequest request = analyzer.GetUpdateDefaultTimeZoneSettingRequest();
                if (request.UseDefaultTimeZoneSetting && request.DefaultTimeZoneSetting.IsNullOrWhiteSpace())
                {
                    sMsg = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.ERROR_INVALID_DEFAULT_TIMEZONE_SETTINGS,
                        "DefaultTimeZoneSetting cannot be empty");
                }
                else
                {
                    bool result = configService.SetDefaultTimeZoneSettings(request);
                    sMsg = ResponseBuilder.BuildResultMessage(result);
                    _logger.DebugFormat($"Result for update default time zone settings {result} returned");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error update default time zone settings", ex);
                sMsg = ResponseBuilder.BuildResultMessage(false);
            }
            return sMsg;
        }

        /// <summary>
        /// Any exception is reported as true, so a failed lookup tells the client that strong
        /// passwords are required.
        /// </summary>
        internal static object IsStrongPasswordOn(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for check if acl strong password is needed");
            object sMsg;
            try
            {
                bool result = IsStrongPasswordNeeded(analyzer);
                sMsg = ResponseBuilder.BuildResultMessage(result);
                _logger.DebugFormat($"Result for is strong password needed {result} returned");
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking if acl strong password is needed", ex);
                sMsg = ResponseBuilder.BuildResultMessage(true); // if exception default is strong password
            }
            return sMsg;
        }

        /// <summary>
        /// Gathers every security setting into a single response. A failure in any getter replaces
        /// the whole reply with ERROR_GETTING_ALL_SECURITY_SETTINGS and the exception message.
        /// </summary>
        internal static object GetAllSecuritySettings(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for all security settings");

            object sMsg;
            try
            {
                sMsg = ResponseBuilder.BuildSecuritySettingsResponseMessage(IsACLActivate(analyzer), IsStrongPasswordNeeded(analyzer), 
                    GetUISessionLifeTime(analyzer), GetSendSecurityAlertsFromConfig(analyzer), GetMaxPasswordAge(analyzer),
                    GetPasswordHistoryLength(analyzer), GetMaxAllowedLoginFailures(analyzer), UseTrustedAuthentication(analyzer), 
                    GetTrustedDomains(analyzer));
                _logger.Debug("Result for all security settings returned");
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting all security settings", ex);
                sMsg = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.ERROR_GETTING_ALL_SECURITY_SETTINGS, ex.Message);
            }
            return sMsg;
        }

        /// <summary>
        /// Writes each security setting from the request to the customer configuration.
        /// strong_password is written only when it changes, and turning it on marks users as
        /// needing a password change through SetUsersMustChangePassword with the current
        /// _newAdminID, then clears the user cache. _newAdminID is then reset to -99 on every call.
        /// bool.Parse throws unless the stored strong_password parses as a boolean, and in that
        /// case none of the settings are written.
        /// </summary>
        internal static object UpdateSecuritySettings(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for update security settings");

            object sMsg;
            try
            {
                UpdateSecuritySettingsRequest request = analyzer.GetUpdateSecuritySettingsRequest();
                var configService = GetConfigService(analyzer);
                if (bool.Parse(configService.Get("strong_password")) != request.StrongPasswordNeeded)
                {
                    configService.SetValue("strong_password", request.StrongPasswordNeeded);
                    if (request.StrongPasswordNeeded)
                    {
                        UserRepository userRepository = new UserRepository(analyzer.CustomerName);
                        userRepository.SetUsersMustChangePassword(_newAdminID);
                        CleanUserCache(analyzer);
                    }
                }
                // This reset runs after the possible SetUsersMustChangePassword call, which
                // receives the previous value.
                _newAdminID = -99;
                configService.SetValue("use_acl", request.UseACL);
                configService.SetValue("easyadmin_session_lifetime", request.LoginTimeout);
                configService.SetValue("email_security_alerts", request.NotifyAdminByEmail);
                configService.SetValue("max_password_age_months", request.MaxPasswordAge);
                configService.SetValue("password_history_length", request.PasswordHistoryLength);
                configService.SetValue("max_allowed_login_failures", request.LoginFailureAllowed);

                configService.SetValue("use_trusted_authentication", request.AllowTrustedAuthentication);
                // Trusted domains are stored as one string separated by semicolons. A null
                // TrustedDomains list makes string.Join throw after the earlier settings have
                // already been saved, and the caller gets the error reply.
                configService.SetValue("trusted_domains", string.Join(";", request.TrustedDomains), null);

                _logger.Debug("Security settings updated successfully");
                sMsg = ResponseBuilder.BuildResultMessage(true);
            }
            catch (Exception ex)
            {
                _logger.Error("Error updating security settings", ex);
                sMsg = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.ERROR_GETTING_ALL_SECURITY_SETTINGS, ex.Message);
            }
            return sMsg;
        }
        #endregion
    }
}
