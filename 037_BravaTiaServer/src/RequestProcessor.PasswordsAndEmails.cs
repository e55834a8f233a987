/*
 * Password, email and admin-request handling for the static request processor: it builds
 * authentication error responses, reads per-customer security settings through the config service,
 * and checks new passwords against strength and history rules. It issues temporary passwords and
 * verification codes by mail and records the old password in history before replacing it. Mail
 * always goes through per-customer EmailSettings turned into a MailWorker, and a null worker means
 * nothing is sent. It also saves and reads option-file permissions in a single NHibernate
 * transaction, and validates license-utilization queries before building and transforming their
 * XML response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Security;
using System.Data.SqlTypes;
using log4net;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Resources;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using BravaTia.Shared;
using BravaTia.Shared.Enums;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Maps an authentication error code to its user-facing text and decides whether the reply
        /// is delayed by FailedLoginTimeout. The specific text is always logged, even when a
        /// generic text is returned. The response goes through ResponseBuilder with the optional
        /// authentication ID.
        /// </summary>
        private static object GenerateUserAuthenticationErrorResponse(IAnalyzer analyzer, UserHeader user, MessageErrorCodes errorCode, bool showGenericMessage = false, string authenticationID = null)
        {
            string message;
            bool sleepIsNeeded;

            // Cases that set sleepIsNeeded to true delay the thread before answering. Disabled,
            // blocked, failed-password and unknown-user outcomes are delayed this way.
            // Informational outcomes such as a sent temporary password or an expired password
            // return at once.
            switch (errorCode)
            {
                case MessageErrorCodes.UserIsDisabled:
                    message = "The Profile " + user.UserName + " is disabled!";
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.TemporaryPasswordSent:
                    message = "Welcome " + user.UserName + "." + Environment.NewLine + "A temporary password was sent, please check your email";
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.AccountIsBlocked:
                    message = "The Profile " + user.UserName + " was blocked!" + Environment.NewLine + "A reset account request message was sent to BravaTia system administrator";
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.MaximumLoginFailuresUsed:
                    message = "The maximum allowed login attempts were used" + Environment.NewLine + "The Profile " + user.UserName + " is blocked for the next 15 minutes";
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.PasswordExpired:
                    message = "Password expired!" + Environment.NewLine + "You must change password";
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.InvalidPassword:
                    message = "Invalid password";
                    // The caller's showGenericMessage is overridden here and in the next two
                    // cases, so wrong-password, last-attempt and unknown-user replies always carry
                    // their specific text.
                    showGenericMessage = false;
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.PasswordLastAttemptBeforeBlocked:
                    message = "You have left one more attempt before your account is blocked";
                    showGenericMessage = false;
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.InvalidUser:
                    message = "Incorrect username";
                    showGenericMessage = false;
                    sleepIsNeeded = true;
                    break;
                case MessageErrorCodes.UserEmailIsInvalid:
                    message = "Sorry but you can’t log in," + Environment.NewLine + user.UserName + " profile doesn’t have a valid email." + Environment.NewLine + "BravaTia had sent a request to system administrator to add your email";
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.UserEmailIsMissing:
                    message = user.UserName + " profile is missing an email. Please enter your email." +  Environment.NewLine;
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.SmtpServerIsMissing:
                    message = "Missing Email Configuration." + Environment.NewLine + 
                              "From version 4.5 you must have email configured to use password model." + Environment.NewLine + 
                              "To adjust email configurations click Here" + Environment.NewLine +
                              "OR" + Environment.NewLine +
                              "switch required password to off" + Environment.NewLine + Environment.NewLine +
                              "By switching password to off, anyone who has access to BravaTia will have administrator's permissions"; ;
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.MustAddEmailToServerConfig:
                    message = "You must adjust the Email configuration before  accessing <Component name>. Please login to BravaTia User Interface and follow the instructions." +
                    Environment.NewLine + "Thanks, BravaTia";
                    sleepIsNeeded = false;
                    break;
                case MessageErrorCodes.SmtpTestMailFailed:
                    message = "The SMTP server is not responding. Please contact BravaTia Administrator.";
                    sleepIsNeeded = false;
                    break;

                // These codes are listed only to make explicit that they fall into the default
                // branch. They get "Unknown error" and the delay.
                case MessageErrorCodes.InvalidOperation:
                case MessageErrorCodes.DbError:
                case MessageErrorCodes.LicenseIsInvalid:
                case MessageErrorCodes.LicenseExpired:
                case MessageErrorCodes.CompanyNameDiff:
                case MessageErrorCodes.UserIdDiff:
                case MessageErrorCodes.SerialNumberDiff:
                case MessageErrorCodes.MaintenanceExpired:
                case MessageErrorCodes.EmailAlertError:
                default:
                    message = "Unknown error";
                    sleepIsNeeded = true;
                    break;
            }

            // Splits the enum name at each lower-to-upper boundary for the log, e.g.
            // MaximumLoginFailuresUsed becomes "Maximum Login Failures Used".
            var errorName = Regex.Replace(errorCode.ToString(), "([a-z])([A-Z])", "$1 $2");
            _logger.ErrorFormatEx($"{errorName}: {message}");
            // Replaces the specific message with a neutral prompt to use the user interface. This
            // happens only after the specific text has been logged, so the log keeps the real
            // reason.
            if (showGenericMessage)
            {
                message = "Hello " + user?.UserName + "," + Environment.NewLine + "There is a login problem requiring your attention." + Environment.NewLine 
                     + "To check the issue, please log in to BravaTia user interface and follow the instructions.";
            }
            if (sleepIsNeeded)
            {
                // Blocks the calling thread, so each failed login of these kinds holds the request
                // for the full timeout.
                Thread.Sleep(FailedLoginTimeout);
            }

            return ResponseBuilder.BuildErrorMessage(analyzer, errorCode, message, authenticationID);
        }

        /// <summary>
        /// Returns the email_settings_tested flag. While the flag is false, each call sends a
        /// sanity email to the configured To address. Only a send that LastSentSuccessful confirms
        /// stores true, so a failed or skipped send leaves the flag false and the next call tries
        /// again.
        /// </summary>
        private static bool GetEmailSettingsTestResultFromConfig(IAnalyzer analyzer)
        {
            var emailSettingsTested = GetConfigBool(analyzer, "email_settings_tested");
            if (!emailSettingsTested)
            {
                var settings = CustomerMapper.Map[analyzer.CustomerName].Config.GetEmailSettings();
                var mailWorker = SendTestEmail(
                    settings.Server,
                    settings.Port,
                    settings.User,
                    settings.Password,
                    settings.UseSSL,
                    settings.From,
                    settings.To,
                    "Dear User,<br/><br/>This message has been sent by BravaTia© server as part of a sanity test to the email configuration after a version upgrade.<br/>No action is required<br/>Regards,<br/>BravaTia© team.");
                if (mailWorker != null && mailWorker.LastSentSuccessful())
                {
                    // The assignment inside the argument both persists true and makes the method
                    // return true on this same call.
                    SetEmailSettingsTestResult(analyzer, emailSettingsTested = true);
                }
            }
            return emailSettingsTested;
        }

        private static bool GetSendSecurityAlertsFromConfig(IAnalyzer analyzer) => GetConfigBool(analyzer, "email_security_alerts");
        private static bool GetConfigBool(IAnalyzer analyzer, string configValueName) => GetConfigService(analyzer).GetBool(configValueName);
        private static DateTime? GetConfigDateTime(IAnalyzer analyzer, string configValueName) => GetConfigService(analyzer).GetDateTime(configValueName);
        


        /// <summary>
        /// A password counts as expired when its last update plus max_password_age_months is
        /// earlier than now. For example, with a value of 3, a password updated on the 10th of a
        /// month expires after the 10th three months later. A missing setting (-1) or 0 disables
        /// expiry.
        /// </summary>
        private static bool IsPasswordExpires(IAnalyzer analyzer, UserHeader user)
        {
            var maxPasswordAge = GetMaxPasswordAge(analyzer);
            if (maxPasswordAge > 0)
            {
                return user.LastPwdUpdate.AddMonths(maxPasswordAge) < DateTime.Now; 
            }
            return false;
        }

        private static bool IsStrongPasswordNeeded(IAnalyzer analyzer) => GetConfigBool(analyzer, "strong_password");
        private static bool IsACLActivate(IAnalyzer analyzer) => GetConfigBool(analyzer, "use_acl");

        private static bool UseTrustedAuthentication(IAnalyzer analyzer) =>
            GetConfigBool(analyzer, "use_trusted_authentication");

        private static IList<string> GetTrustedDomains(IAnalyzer analyzer) =>
            GetConfigService(analyzer).GetTrustedDomains().ToList();
                
        /// <summary>
        /// These integer settings default to -1 when absent. The password-history and age checks in
        /// this file treat any value of 0 or less as switched off.
        /// </summary>
        private static int GetPasswordHistoryLength(IAnalyzer analyzer) => GetConfigService(analyzer).GetInt("password_history_length", -1);
        private static int GetUISessionLifeTime(IAnalyzer analyzer) => GetConfigService(analyzer).GetInt("easyadmin_session_lifetime", -1);
        private static int GetMaxAllowedLoginFailures(IAnalyzer analyzer) => GetConfigService(analyzer).GetInt("max_allowed_login_failures", -1);
        private static int GetMaxPasswordAge(IAnalyzer analyzer) => GetConfigService(analyzer).GetInt("max_password_age_months", -1);

        /// <summary>
        /// Checks the new password against the last password_history_length stored passwords in
        /// UserPasswordHistoryRepository. When the length setting is 0 or less, no history is
        /// consulted and reuse is allowed.
        /// </summary>
        private static bool IsPasswordUsed(IAnalyzer analyzer, int userId, string password)
        {
            var passwordHistoryLength = GetPasswordHistoryLength(analyzer);
            if (passwordHistoryLength > 0)
            {
                var repo = new UserPasswordHistoryRepository(analyzer.CustomerName);
                return repo.IsPasswordUsed(userId, passwordHistoryLength, password);
            }

            return false;
        }
        /// <summary>
        /// Initial password changes are always checked; other changes are checked only when
        /// strong_password is set. After trimming, the password needs at least 8 characters with an
        /// upper-case letter, a lower-case letter, a digit and at least one character that is
        /// neither letter nor digit. For example, "Abcdef1!" passes because 7 of its 8 characters
        /// are letters or digits. "Abcdefg1" fails because all 8 are.
        /// </summary>
        private static bool IsPasswordStrong(IAnalyzer analyzer, ChangePasswordRequest request)
        {
            if (request.IsInitial || IsStrongPasswordNeeded(analyzer))
            {
                var newPassword = request.NewPassword.Trim();
                if (newPassword.Length >= 8 && 
                    newPassword.Any(char.IsUpper) && newPassword.Any(char.IsLower) && newPassword.Any(char.IsDigit) &&     //password must have upper, lower and digit
                    newPassword.Count(char.IsLetterOrDigit) < newPassword.Length)                                          //password must have at least on special character
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Stores the user's current stored password value with the current local time. It does
        /// this only when history is enabled and the user has an ID. The password is stored as held
        /// on the user, so callers must call it before overwriting the password.
        /// </summary>
        private static void AddOldPasswordToHistory(IAnalyzer analyzer, UserHeader user)
        {
            var passwordHistoryLength = GetPasswordHistoryLength(analyzer);
            if (passwordHistoryLength > 0)
            {
                if (user.ID.HasValue)
                {
                    var repo = new UserPasswordHistoryRepository(analyzer.CustomerName);
                    repo.Add(new UserPasswordHistory {Password = user.Password, PasswordUpdateTime = DateTime.Now, UserId = user.ID.Value});
                }
            }
        }

        /// <summary>
        /// Creates a temporary password, mails it to the user and resets the account's login state.
        /// The mail template depends on the message type and on whether an admin started the reset.
        /// The database update runs only when the send did not fail; on failure a console warning
        /// is raised instead. The worker is returned so the caller can inspect the send result.
        /// </summary>
        private static MailWorker SendTempPassword(IAnalyzer analyzer, int userID, MessageTypes messageType, bool isResetByAdmin)
        {
            //temp password
            var tmpPassword = Shuffle(Membership.GeneratePassword(12, 1) + GetLowerCaseLetter() + GetUpperCaseLetter().ToString() + _random.Next(10));

            var userRepo = new UserRepository(analyzer.CustomerName);
            var dbUser = userRepo.GetById(userID, true, true);

            string bodyTemplate, subjectTemplate;

            switch (messageType)
            {
                case MessageTypes.ManagerAddUserRequest:
                // Unrecognised message types share the add-user templates. Only
                // ForgotPasswordRequest chooses between the reset and forgot templates.
                default:
                    bodyTemplate = SecurityEmailStrings.TemporaryPasswordBody;
                    subjectTemplate = SecurityEmailStrings.TemporaryPasswordSubject;
                    break;
                case MessageTypes.ForgotPasswordRequest:
                    if (isResetByAdmin)
                    {
                        bodyTemplate = SecurityEmailStrings.ResetPasswordBody;
                        subjectTemplate = SecurityEmailStrings.ResetPasswordSubject;
                    }
                    else
                    {
                        bodyTemplate = SecurityEmailStrings.ForgetPasswordBody;
                        subjectTemplate = SecurityEmailStrings.ForgetPasswordSubject;
                    }
                    break;
            }
           
            // The templates take the user name as {0} and the plain temporary password as {1}, so
            // the mail carries the password before it is encrypted.
            var mailMessage = string.Format(bodyTemplate, dbUser.UserName, tmpPassword);

            var mailWorker = SendEmail(analyzer, dbUser.Email, subjectTemplate, mailMessage);

            // The outgoing password is archived before it is overwritten, and only if the user had
            // one. This happens whatever the send result turns out to be.
            if (!string.IsNullOrWhiteSpace(dbUser.Password))
            {
                AddOldPasswordToHistory(analyzer, dbUser.ToUserHeader());
            }
            
            dbUser.Password = cTripleDES.Encrypt(tmpPassword);
            // Forces a password change at next login and clears the blocked flag, temporary block
            // time and failure count, so a reset also unlocks the account.
            dbUser.MustChangePWD = '1';
            dbUser.IsBlocked = '0';
            dbUser.LastPwdUpdate = DateTime.UtcNow;
            dbUser.TemporaryBlockedTime = null;
            dbUser.LoginFailuresCount = 0;

            // When the reset user matches the stored _newAdminID, that marker is set to -99.
            if (_newAdminID == userID)
            {
                _newAdminID = -99;
            }

            if (mailWorker.LastSentFailed())
            {
                var alertMessage = "The SMTP server is not responding, Nor reset password or email update will work. Check the email setting at Administration -> Email/SMS.";
                ConsoleAlertHelper.AddConsoleAlert(null, alertMessage, null, AlertSeverity.Warning, AlertSource.SystemLogin, analyzer.CustomerName);
            }
            else
            {
                userRepo.Update(dbUser);
            }

            return mailWorker;
        }

        /// <summary>
        /// Sends to the customer's configured To address rather than to a user, and discards the
        /// worker, so the caller cannot see whether the send succeeded.
        /// </summary>
        private static void SendEmail(IAnalyzer analyzer, string subject, string mailMessage, List<string> attachmentsFilenames = null)
        {
            var settings = CustomerMapper.Map[analyzer.CustomerName].Config.GetEmailSettings();

            SendEmail(settings, settings.To, subject, mailMessage, attachmentsFilenames);
        }

        /// <summary>
        /// Looks up the customer's EmailSettings by analyzer.CustomerName and delegates to the
        /// settings-based overload with an explicit recipient.
        /// </summary>
        private static MailWorker SendEmail(IAnalyzer analyzer, string mailTo, string subject, string mailMessage, List<string> attachmentsFilenames = null)
        {
            var settings = CustomerMapper.Map[analyzer.CustomerName].Config.GetEmailSettings();

            return SendEmail(settings, mailTo, subject, mailMessage, attachmentsFilenames);
        }

        /// <summary>
        /// Builds a MailWorker from the server, port, credentials and SSL flag. It sends only if a
        /// worker was created and returns the worker, which may be null, for the caller to check.
        /// </summary>
        private static MailWorker SendEmail(EmailSettings settings, string mailTo, string subject, string mailMessage, List<string> attachmentsFilenames = null)
        {

            var mailWorker = MailWorker.GetMailWorker(new MailServerSettings
            {
                Host = settings.Server,
                Port = settings.Port,
                UserName = settings.User,
                Password = settings.Password,
                EnableSsl = settings.UseSSL
            });

            mailWorker?.SendMail(new MailParameters
            {
                From = settings.From,
                To = mailTo,
                Subject = subject,
                Msg = mailMessage,
                AttachmentsFileNames = attachmentsFilenames
            });

            return mailWorker;
        }

        /// <summary>
        /// Mails an 8-character code with no required non-alphanumeric characters to the given
        /// address and returns the code to the caller. The code is returned even when no worker
        /// could be created and nothing was sent.
        /// </summary>
        private static string SendVerificationCode(SoapAnalyzer analyzer, int userID, string userName, string email)
        {
            //temp password
            var tmpPassword = Membership.GeneratePassword(8, 0);

            var settings = CustomerMapper.Map[analyzer.CustomerName].Config.GetEmailSettings();
            var mailWorker = MailWorker.GetMailWorker(new MailServerSettings
            {
                Host = settings.Server,
                Port = settings.Port,
                UserName = settings.User,
                Password = settings.Password,
                EnableSsl = settings.UseSSL
            });

            var mailMessage = string.Format(SecurityEmailStrings.VerficationCodeBody, userName, tmpPassword);

            mailWorker?.SendMail(new MailParameters
            {
                From = settings.From,
                To = email,
                Subject = SecurityEmailStrings.VerficationCodeSubject,
                Msg = mailMessage
            });

            return tmpPassword;
        }

        /// <summary>
        /// Notifies the configured admin address that a user supplied an email. The subject is
        /// formatted with the user name, and the body with the user name and the new email.
        /// </summary>
        private static void SendEmailChangedMailToAdmin(SoapAnalyzer analyzer, string userName, string email)
        {
            var settings = CustomerMapper.Map[analyzer.CustomerName].Config.GetEmailSettings();
            var mailWorker = MailWorker.GetMailWorker(new MailServerSettings
            {
                Host = settings.Server,
                Port = settings.Port,
                UserName = settings.User,
                Password = settings.Password,
                EnableSsl = settings.UseSSL
            });

            mailWorker?.SendMail(new MailParameters
            {
                From = settings.From,
                To = settings.To,
                Subject = string.Format(SecurityEmailStrings.UserAddEmailSubject, userName),
                Msg = string.Format(SecurityEmailStrings.UserAddEmailBody, userName, email)
            });
        }

        /// <summary>
        /// Fisher–Yates shuffle: walking n down from the last index, each position swaps with a
        /// random index in 0..n. Strings of length 0 or 1 come back unchanged.
        /// </summary>
        private static string Shuffle(string str)
        {
            char[] array = str.ToCharArray();
            // Creates a new Random on each call instead of using the shared _random.
            Random rng = new Random();
            int n = array.Length;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                char value = array[k];
                array[k] = array[n];
                array[n] = value;
            }
            return new string(array);
        }

        private static char GetLowerCaseLetter()
        {
            return GetLetter('a');
        }

        private static char GetUpperCaseLetter()
        {
            return GetLetter('A');
        }

        /// <summary>
        /// Returns firstLetter plus a random offset 0–25, so 'a' yields 'a'..'z' and 'A' yields
        /// 'A'..'Z'. Any other character is first replaced by 'a' when its code is even and by 'A'
        /// when odd.
        /// </summary>
        private static char GetLetter(char firstLetter)
        {
            if (firstLetter != 'a' && firstLetter != 'A')
                firstLetter = firstLetter % 2 == 0 ? 'a' : 'A';

            int offset = _random.Next(0, 26);
            return (char)(firstLetter + offset);
        }

        #region Admin_Permissions

        #region Save

        /// <summary>
        /// Replaces the include/exclude-all permissions of one option file for each entity type
        /// whose Changed flag is set. All changes run in one session and transaction, so they
        /// commit together. Unchanged entity types are left as they are.
        /// </summary>
        public static string ProcessSaveAllPermissions(XmlAnalyzer analyzer)
        {
            string message = "";

            var request = analyzer.GetSaveAllPermissionsRequest();
            if (request == null)
            {
                message = XMLBuilder.BuildErrorMessage("Unrecognized Request");
            }
            else
            {
                var repo = new OptExcludeAllRepository(analyzer.CustomerName);
                var optRepo = new OptRepository(analyzer.CustomerName);

                using (var session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (var tran = session.BeginTransaction())
                    {
                        var optionFileIsModified = false;
                        var optFile = session.Load<OptionFile>(request.OptFileID);
                        // An option file with OverrideOnLicenseServer '0' may only be read. The
                        // request is rejected before any table is cleaned, and the transaction is
                        // left without a commit.
                        if (optFile.OverrideOnLicenseServer == '0')
                        {
                            session.Close();
                            return XMLBuilder.BuildErrorMessage(@"BravaTia is configured to only read the Options file." + Environment.NewLine + "Please contact your system administrator.");
                        }

                        if (request.UsersChanged)
                        {
                            // Each changed entity type is first cleaned from the option file's
                            // all-features tables and then written again from the request. Both
                            // steps share the session, so they commit or roll back together.
                            optRepo.CleanOptionFileAllFeaturesTables(request.OptFileID, request.IncludeAll, OptionEntityType.USER, session);
                            repo.SaveAllPermissions(request.IncludeAll, OptionEntityType.USER, request.OptFileID, request.Users, session);
                            optionFileIsModified = true;
                        }

                        if (request.GroupsChanged)
                        {
                            optRepo.CleanOptionFileAllFeaturesTables(request.OptFileID, request.IncludeAll, OptionEntityType.GROUP, session);
                            repo.SaveAllPermissions(request.IncludeAll, OptionEntityType.GROUP, request.OptFileID, request.Groups, session);
                            optionFileIsModified = true;
                        }

                        if (request.HostsChanged)
                        {
                            optRepo.CleanOptionFileAllFeaturesTables(request.OptFileID, request.IncludeAll, OptionEntityType.HOST, session);
                            repo.SaveAllPermissions(request.IncludeAll, OptionEntityType.HOST, request.OptFileID, request.Hosts, session);
                            optionFileIsModified = true;
                        }

                        if (request.HostGroupsChanged)
                        {
                            optRepo.CleanOptionFileAllFeaturesTables(request.OptFileID, request.IncludeAll, OptionEntityType.HOST_GROUP, session);
                            repo.SaveAllPermissions(request.IncludeAll, OptionEntityType.HOST_GROUP, request.OptFileID, request.HostGroups, session);
                            optionFileIsModified = true;
                        }

                        if (request.IPsChanged)
                        {
                            optRepo.CleanOptionFileAllFeaturesTables(request.OptFileID, request.IncludeAll, OptionEntityType.INTERNET, session);
                            repo.SaveAllPermissions(request.IncludeAll, OptionEntityType.INTERNET, request.OptFileID, request.IPs, session);
                            optionFileIsModified = true;
                        }

                        // IsModified is set on the loaded OptionFile only when at least one entity
                        // type was rewritten. The change is saved by the commit below.
                        if (optionFileIsModified)
                        {
                            optFile.IsModified = '1';
                        }
                        tran.Commit();
                    }
                }

                message = XMLBuilder.BuildSuccessMessage();
            }

            return message;
        }

        #endregion

        /// <summary>
        /// Reads the all-permissions request, lets OptExcludeAllRepository resolve it, builds the
        /// XML and passes it through Transform with the AllPermissions message type.
        /// </summary>
        public static string ProcessGetAllPermissions(XmlAnalyzer analyzer)
        {
            var request = (analyzer).GetAllPermissionsRequest();

            var repo = new OptExcludeAllRepository(analyzer.CustomerName);
            return Transform(XMLBuilder.BuildAllPermissionsMessage(repo.GetAllPermissionsRequest(request)), MessageTypes.AllPermissions, analyzer);
        }

        #endregion

        #region License_Utilization

        /// <summary>
        /// Validates the request in order: time zone, full-version check, feature list, start time,
        /// then end time. It then computes utilization and returns either an error XML or the
        /// transformed response. The time zone checks use the request header; the other checks use
        /// the parsed request.
        /// </summary>
        public static string ProcessLicenseUtilizationRequest(XmlAnalyzer analyzer, bool isLiveMonitoringVersion)
        {
            var response = "";
            // A missing time zone object, or a missing or blank standard name, ends the request
            // here before the request body is parsed.
            if (analyzer.ReqHeader.TimeZoneData == null || analyzer.ReqHeader.TimezoneStandardName == null || analyzer.ReqHeader.TimezoneStandardName.Trim() == string.Empty)
            {
                return XMLBuilder.BuildErrorMessage("Please enter time zone");
            }

            if ( analyzer.ReqHeader.TimezoneStandardName != null && analyzer.ReqHeader.TimezoneStandardName.Trim() != "" && analyzer.ReqHeader.TimeZoneData == null)
            {
                var msg = string.Format("Unknown time zone: {0}", analyzer.ReqHeader.TimezoneStandardName);
                _logger.Error(msg);
                return XMLBuilder.BuildErrorMessage(msg);
            }


            var request = (analyzer).GetLicenseUtilizationRequest();

            if (isLiveMonitoringVersion)
            {
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            }

            if (request.Features == null)
            {
                return XMLBuilder.BuildErrorMessage("Please choose a feature");
            }

            // SqlDateTime.MinValue marks a start or end time that was not supplied. An unset start
            // gets its own error, and an unset end falls to the formatting error below.
            if (request.StartTimeUTC == SqlDateTime.MinValue.Value)
            {
                return XMLBuilder.BuildErrorMessage("Please enter start time");
            }

            if (request.StartTimeUTC != SqlDateTime.MinValue.Value && request.EndTimeUTC != SqlDateTime.MinValue.Value)
            {
                // An end time in the future is clamped to the current UTC time, so utilization is
                // never computed past now.
                if (request.EndTimeUTC > DateTime.UtcNow)
                {
                    request.EndTimeUTC = DateTime.UtcNow;
                }
                var res = GetLicenseUtilization(request.Features, analyzer.ReqHeader, request.IgnoreWeekends, request.ConsiderWorkingHoursOnly,
                    request.StartTimeUTC, request.EndTimeUTC, analyzer.CustomerName);

                // More than 6000 utilization rows are refused and logged with the count instead of
                // being serialized. For example, 6001 rows produce "Too many results in response
                // [6001]".
                if (res.Utilizations.Count > 6000)
                {
                    response = XMLBuilder.BuildErrorMessage(string.Format("Too many results in response [{0}]. Request cannot be processed", res.Utilizations.Count));
                    _logger.Error(string.Format("Too many results in response [{0}]. Request cannot be processed", res.Utilizations.Count));
                }
                else
                {
                    response = XMLBuilder.BuildLicenseUtilizationMessage(res, analyzer.ReqHeader);
                    // Only a successful result is passed through Transform for the
                    // LicenseUtilizationResponse type. Error messages are returned untransformed.
                    response = Transform(response, MessageTypes.LicenseUtilizationResponse, analyzer);
                }
            }
            else
            {
                response = XMLBuilder.BuildErrorMessage("Dates are not properly formatted. Request cannot be processed");
                _logger.Error("Dates are not properly formatted. Request cannot be processed");
            }

            return response;
        }

        #endregion
    }
}
