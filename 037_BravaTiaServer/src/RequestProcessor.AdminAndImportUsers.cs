/*
 * Turns incoming SOAP requests into response objects for email verification, user lookup, admin
 * creation, support reports, logger and time zone settings, license server lists and CSV user
 * import, and every request handler catches its own exceptions and answers with an error, false or
 * null response instead of throwing. The shared UserAuthentication dictionary, keyed by
 * authentication ID, links the handlers that issue IDs and pending emails (CheckUser,
 * AddUserEmail, ProcessSetAdmin) to VerifyVerificationCode, which later consumes them. CSV import
 * is multi-call: ProcessImportUsers buffers chunks in PartialFiles until the last part arrives,
 * then CreateUsersList parses rows, duplicates are checked, and UpdateUsers writes to the database
 * only when validation produced no messages.
 */
#region Usings
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Caching;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Serialization;
using CsvHelper;
using log4net;
using NCrontab;
using Newtonsoft.Json;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Resources;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using SeltaNo.Shared.Mail.Workers;
using SlimLicenseServer = BravaTia.Server.Services.DataContracts.SlimLicenseServer;
#endregion


namespace BravaTia.Server
{
    /// <summary>
    /// This class recives SOAP messages,process them calls the appropriate modules to get the answer and build response.
    /// </summary>

    public static partial class RequestProcessor
    {
        /// <summary>
        /// Completes an email change: the authentication ID must already be in UserAuthentication
        /// and the submitted code must equal the code stored with it, otherwise the
        /// verification-code mismatch error is returned.
        /// </summary>
        internal static object VerifyVerificationCode(SoapAnalyzer analyzer, string senderIP)
        {
            _logger.Debug("New request to verify verificition code");
            // Any exception here, such as an unknown user ID or a failed update, is logged and
            // falls through to the same mismatch error as a wrong code, so the caller cannot tell
            // the two apart.
            try
            {
                var request = analyzer.GetCheckVerificationCodeRequest();
                UserAuthenticationObject user;
                if (UserAuthentication.TryGetValue(request.AuthenticationID, out user) && user.VerificationCode == request.VerificationCode)
                {
                    // The user is reloaded from the repository and only its Email is replaced with
                    // the address held in the authentication object before saving.
                    UserRepository GRep = new UserRepository(analyzer.CustomerName);
                    var EditUser = GRep.GetById(user.UserID, true, true);
                    EditUser.Email = user.Email;
                    GRep.Update(EditUser);
                    _logger.DebugFormat("Verify verification code successful");

                    // The admin alert goes out only when the verified address differs from the one
                    // the user had before (compared trimmed and case-insensitive) and the
                    // configuration enables security alerts.
                    if (IsEmailChanged(user.Email, user.OriginalEmail) && GetSendSecurityAlertsFromConfig(analyzer))
                    {
                        SendEmailChangedMailToAdmin(analyzer, EditUser.UserName, EditUser.Email);
                    }

                    // A successful verification ends by opening a session for the updated user, so
                    // the client is logged in without a second authentication call.
                    return GenerateSessionResponse(analyzer, senderIP, EditUser.ToUserHeader());
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error verifing verification code", ex);
            }
            return ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.VerificationCodeMismatch, "Invalid verification code");
        }

        /// <summary>
        /// Reports whether the stored email settings test passed; both branches build the same kind
        /// of result, and a configuration read that throws is reported as false.
        /// </summary>
        internal static object GetEmailSettingsTestResult(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for email settings test result");
            object res;
            try
            {
                bool result = GetEmailSettingsTestResultFromConfig(analyzer);
                if (result)
                {
                    res = ResponseBuilder.BuildResultMessage(true);
                    _logger.DebugFormat($"Result for email settings test result {result} returned");
                    return res;
                }
                else
                {

                    res = ResponseBuilder.BuildResultMessage(false);
                    _logger.DebugFormat($"Result for email settings test result {result} returned");
                    return res;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting email settings test result", ex);
                res = ResponseBuilder.BuildResultMessage(false);
            }
            return res;
        }

        /// <summary>
        /// Looks a user up by name and returns one of three shapes: an authentication error for a
        /// blocked user, a user message carrying a freshly created authentication ID, or a user
        /// message with a null user and an empty ID when the name is unknown.
        /// </summary>
        internal static object CheckUser(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for check user");
            object userMessage;
            try
            {
                var request = analyzer.GetUserAuthenticationRequest();
                UserHeader user = FindUser(request.UserName, analyzer, _logger);
                if (user != null)
                {
                    MessageErrorCodes? errCode;
                    // IsUserBlocked fills errCode whenever it returns true, which is why
                    // errCode.Value is read without a null check in this branch.
                    if (IsUserBlocked(user, out errCode))
                    {
                        // The last argument is the inverse of WebAuthentication, so non-web
                        // clients and web clients get differently built error responses.
                        userMessage = GenerateUserAuthenticationErrorResponse(analyzer, user, errCode.Value, !request.WebAuthentication);

                        _logger.DebugFormat("Found " + errCode.Value.ToString() + " " + user.UserName);
                    }
                    else
                    {
                        // CreateUserAuthenticationObject registers the user under a new
                        // authentication ID; that ID is what later calls such as AddUserEmail and
                        // VerifyVerificationCode must send back.
                        userMessage = ResponseBuilder.BuildUserMessage(analyzer, user, CreateUserAuthenticationObject(user));

                        _logger.DebugFormat("Found user " + user.UserName);
                    }
                }
                else
                {
                    userMessage = ResponseBuilder.BuildUserMessage(analyzer, user, string.Empty);
                    _logger.Warn("User " + request.UserName + " not found");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error finding user", ex);
                userMessage = ResponseBuilder.BuildResultMessage(false);
            }
            return userMessage;
        }


        /// <summary>
        /// Attaches a new email address to an existing authentication session and sends a
        /// verification code; the address is not written to the user record here, only later by
        /// VerifyVerificationCode.
        /// </summary>
        internal static object AddUserEmail(SoapAnalyzer analyzer)
        {
            bool ret = false;
            _logger.Debug("New request for add email to user");
            try
            {
                var request = analyzer.GetAddUserEmailRequest();
                UserAuthenticationObject user;
                if (UserAuthentication.TryGetValue(request.AuthenticationID, out user))
                {
                    string OldEmail = analyzer.GetAddUserEmailRequest().Email;
                    // The code returned by SendVerificationCode is handed to AddEmail together
                    // with the new address, which is what lets the later verification request be
                    // matched against it.
                    user.AddEmail(request.Email, SendVerificationCode(analyzer, user.UserID, user.UserName, OldEmail));
                    ret = true;
                    _logger.Debug("Email " + request.Email + " added to user with AuthenticationID: " + request.AuthenticationID);
                }
                else
                {
                    _logger.Error("Request for add email " + request.Email + " to user with wrong AuthenticationID: " + request.AuthenticationID);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error adding email to user", ex);
            }
            return ResponseBuilder.BuildResultMessage(ret);
        }

        private static bool IsEmailChanged(string email1, string email2)
        {
            return String.Compare(email2?.Trim(), email1?.Trim(), ignoreCase: true) != 0;
        }

        /// <summary>
        /// Emails the file at the requested path to the support address; when the sender reports a
        /// failure, two known failure texts are replaced by readable messages and any other failure
        /// is rethrown as is.
        /// </summary>
        internal static object SendSupportSummaryReport(SoapAnalyzer soapAnalyzer)
        {
            object response = null;
            _logger.Info("New request for sending support summary report");
            try
            {
                var request = soapAnalyzer.GetSendSupportSummaryReportRequest();

                var sender = SendEmail(soapAnalyzer, SecurityEmailStrings.SupportEmail, SecurityEmailStrings.SupportSummaryReportSubject, SecurityEmailStrings.SupportSummaryReportMessage, new List<string>() { request.FilePath });

                // If SendEmail returns null the check is skipped and the request is reported as
                // successful.
                if (sender?.LastSendingException != null)
                {
                    Exception ex;
                    // This exact text is what the mail worker reports when no sender mailbox
                    // address is configured, so it is translated into a message about mailbox
                    // settings.
                    if (sender.LastSendingErrorMessage.Equals("Error sending mail. Value cannot be null.\r\nParameter name: address", StringComparison.OrdinalIgnoreCase))
                    {
                        // The replacement messages contain HTML line breaks because their text
                        // ends up as the error message shown to the client.
                        ex = new Exception("Failed to send the report<br/>No Mailbox sender account was configured.<br/>Click email setting to configure mailbox.");
                    }
                    else if (sender.LastSendingException.InnerException != null && sender.LastSendingException.InnerException.Message.Equals("Unable to connect to the remote server", StringComparison.OrdinalIgnoreCase))
                    {
                        ex = new Exception("Failed to send the report<br/>No internet connection was detected.<br/>Check your internet connection and try again.");
                    }
                    else
                    {
                        ex = sender.LastSendingException;
                    }

                    // Throwing here sends all three cases through the single catch below, which
                    // turns ex.Message into the error response.
                    throw ex;
                }

                response = ResponseBuilder.BuildResultMessage(true);
            }
            catch (Exception ex)
            {
                _logger.Error("Error sending support summary report", ex);
                response = ResponseBuilder.BuildErrorMessage(soapAnalyzer, MessageErrorCodes.None, ex.Message);
            }
            return response;
        }

        internal static object IsUserInAdminRole(SoapAnalyzer analyzer)
        {
            object response = null;
            _logger.Info("New request to check if user is in admin role");
            try
            {
                // The role check itself is done by the repository on the user name taken from the
                // request; any failure becomes an error message with the exception text.
                var request = analyzer.GetIsUserInAdminRole();
                UserRepository UserRepository = new UserRepository(analyzer.CustomerName);
                response = ResponseBuilder.BuildResultMessage(UserRepository.IsUserInAdminRole(request.UserName));
            }
            catch (Exception ex)
            {
                _logger.Error("Error checking if user in admin role", ex);
                response = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, ex.Message);
            }
            return response;
        }

        /// <summary>
        /// Creates a new admin user or promotes an existing one, depending on whether the user
        /// exists and on the ChangeUser flag; on success it also starts email verification and
        /// records the user's ID in _newAdminID.
        /// </summary>
        public static object ProcessSetAdmin(SoapAnalyzer analyzer)
        {
            _logger.Info("New request for creating admin user");

            object res;

            try
            {
                var request = analyzer.GetSetAdminRequest();
                string UserName = request.UserName;
                string Email = request.Email;
                // Both the user name and the email must be non-blank; a null value makes Trim
                // throw, which the outer catch reports with the full exception text.
                if (UserName.Trim() != "" && Email.Trim() != "")
                {
                    UserRepository UserRepository = new UserRepository(analyzer.CustomerName);
                    using (NHibernate.ISession s = SessionProducer.Instance.OpenSession(analyzer.CustomerName, false, 120))
                    {
                        using (NHibernate.ITransaction tran = s.BeginTransaction())
                        {
                            // The user lookup and the three role lookups share one NHibernate
                            // session so that the role update below runs against the same session.
                            BravaTia.Server.DAL.Domain.User user = UserRepository.GetByUserName(UserName, true, false, s, _logger);

                            List<int> Promote = new List<int>();
                            List<int> Demote = new List<int>();
                            BravaTia.Server.DAL.ACL.Repositories.RoleRepository RolesRep = new BravaTia.Server.DAL.ACL.Repositories.RoleRepository(analyzer.CustomerName);
                            BravaTia.Server.DAL.ACL.Domain.Role AdminRole = RolesRep.GetByName(s, "admin_role");
                            BravaTia.Server.DAL.ACL.Domain.Role ConfigRole = RolesRep.GetByName(s, "config_role");
                            BravaTia.Server.DAL.ACL.Domain.Role UserRole = RolesRep.GetByName(s, "bravatia_users_role");
                            // Four cases follow: existing user with ChangeUser promotes, existing
                            // user without it is rejected, new user without it is created, and new
                            // user with ChangeUser is rejected as wrong parameters.
                            if (user != null)
                            {
                                if (request.ChangeUser)
                                {
                                    user.Email = request.Email;

                                    bool HasAdmin = false;
                                    bool HasConfig = false;
                                    bool HasUser = false;
                                    // Flags record which of the three roles the user already holds
                                    // so that only missing admin and config roles are added and
                                    // the users role is only removed if present.
                                    if (user.Roles != null)
                                    {
                                        foreach (BravaTia.Server.DAL.ACL.Domain.Role role in user.Roles)
                                        {
                                            switch (role.Name)
                                            {
                                                case "admin_role":
                                                    HasAdmin = true;
                                                    break;
                                                case "config_role":
                                                    HasConfig = true;
                                                    break;
                                                case "bravatia_users_role":
                                                    HasUser = true;
                                                    break;
                                            }
                                        }
                                    }
                                    // Example: a user holding only bravatia_users_role ends with
                                    // Promote containing the admin and config role IDs and Demote
                                    // containing the users role ID; a user already holding all
                                    // three gets only the demotion.
                                    if (!HasAdmin)
                                    {
                                        Promote.Add(Convert.ToInt32(AdminRole.ID));
                                    }
                                    if (!HasConfig)
                                    {
                                        Promote.Add(Convert.ToInt32(ConfigRole.ID));
                                    }
                                    if (HasUser)
                                    {
                                        Demote.Add(Convert.ToInt32(UserRole.ID));
                                    }

                                    if (!UserRepository.UpdateUserRoles(Convert.ToInt32(user.ID), Demote, Promote, s))
                                    {
                                        res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, "Failed to u user roles");
                                    }
                                    else
                                    {
                                        res = BuildSetAdminResponseMessage(analyzer, request, user);
                                        _newAdminID = user.ID.Value;
                                    }

                                }
                                else
                                {
                                    MessageErrorCodes errCode = MessageErrorCodes.UserAlreadyExists;
                                    string msg = "Username " + request.UserName + " already exists";
                                    // Any IsValid value other than '1' marks the existing account
                                    // as disabled, which changes both the error code and the
                                    // message.
                                    if (user.IsValid != '1')
                                    {
                                        errCode = MessageErrorCodes.UserIsNotValid;
                                        msg += " in status disabled";
                                    }
                                    res = ResponseBuilder.BuildErrorMessage(analyzer, errCode, msg);
                                }
                            }
                            else if (!request.ChangeUser)
                            {
                                user = null;
                                // The new user is created and saved first, so that user.ID is
                                // available for the role update that follows.
                                user = new BravaTia.Server.DAL.Domain.User(UserName, EntityCreationSource.ManualEditing);
                                user.Email = request.Email;
                                user.Add(analyzer.CustomerName, true);
                                // Missing roles are only logged here; the user is still created
                                // and UpdateUserRoles runs with whatever role IDs were found.
                                if (AdminRole != null)
                                {
                                    Promote.Add(Convert.ToInt32(AdminRole.ID));
                                }
                                else
                                {
                                    _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "admin_role", UserName);
                                }
                                if (ConfigRole != null)
                                {
                                    Promote.Add(Convert.ToInt32(ConfigRole.ID));
                                }
                                else
                                {
                                    _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "config_role", UserName);
                                }
                                if (UserRole != null)
                                {
                                    Demote.Add(Convert.ToInt32(UserRole.ID));
                                }
                                else
                                {
                                    _logger.ErrorFormat("{0} does not exist. User {1} will not become admin", "bravatia_users_role", UserName);
                                }
                                if (!UserRepository.UpdateUserRoles(Convert.ToInt32(user.ID), Demote, Promote, s))
                                {
                                    res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, "Failed to create user roles");
                                }
                                else
                                {
                                    res = BuildSetAdminResponseMessage(analyzer, request, user);
                                    _newAdminID = user.ID.Value;
                                }
                            }
                            else
                            {
                                res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, "Wrong parameters");
                            }
                        }
                    }
                }
                else
                {
                    res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, "Wrong parameters");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to set admin role", ex);
                res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.None, ex.ToString());
            }
            return res;
        }

        /// <summary>
        /// Sends a verification code to the admin's email, registers the user under a new
        /// authentication ID, and stores the requested email with that code so a later
        /// VerifyVerificationCode call carrying this ID can be matched.
        /// </summary>
        private static object BuildSetAdminResponseMessage(SoapAnalyzer analyzer, SetAdminRequest request, BravaTia.Server.DAL.Domain.User user)
        {
            string VerificationCode = SendVerificationCode(analyzer, user.ID.Value, user.UserName, user.Email);
            string AuthentinticationID = CreateUserAuthenticationObject(user.ToUserHeader());
            // The indexer lookup relies on CreateUserAuthenticationObject having just added this
            // ID to UserAuthentication.
            UserAuthentication[AuthentinticationID].AddEmail(request.Email, VerificationCode);
            return ResponseBuilder.BuildSetAdminResponseMessage(AuthentinticationID);
        }

        /// <summary>
        /// Sets the logger config file.
        /// </summary>
        /// <param name="soapAnalyzer"></param>
        /// <returns></returns>
        internal static object SetLoggerConfigFile(SoapAnalyzer soapAnalyzer)
        {
            object response = null;
            _logger.Info("New request for setting logger config file");
            try
            {
                // The logger configuration text sent by the client is wrapped in a Config object
                // and saved through UpdateConfigFile.
                var request = soapAnalyzer.SetLoggerConfigFile();
                UpdateConfigFile(new Config() { ConfigVal = request.LoggerConfigFile });
                response = ResponseBuilder.BuildResultMessage(true);
            }
            catch (Exception ex)
            {
                _logger.Error("Error setting logger config file", ex);
                response = ResponseBuilder.BuildErrorMessage(soapAnalyzer, MessageErrorCodes.None, ex.Message);
            }
            return response;
        }

        internal static object ProcessGetDefaultTimeZoneSettings(SoapAnalyzer soapAnalyzer)
        {
            _logger.Info("New request for get default time zone settings");
            object res = null;
            try
            {
                // Reads the use_default_timezone flag and the default_timezone value from the
                // customer's configuration service; any failure is logged and null is returned.
                var cfgSrv = GetConfigService(soapAnalyzer);
                res = new DefaultTimeZoneSettingsResponse()
                {
                    UseDefaultTimeZoneSetting = cfgSrv.GetBool("use_default_timezone"),
                    DefaultTimeZoneSetting = cfgSrv.Get("default_timezone"),
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting default time zone settings", ex);
            }
            return res;
        }

        /// <summary>
        /// Lists the customer's license servers except those whose IDs are in deniedServersIds;
        /// every listed server is marked enabled, and any failure returns null.
        /// </summary>
        internal static object GetLicenseServersList(SoapAnalyzer analyzer, List<int> deniedServersIds)
        {
            _logger.Info("New request for get license servers list");
            object response = null;
            try
            {
                BravaTia.Server.DAL.Repositories.LicenseServerRepository licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);
                List<SlimLicenseServer> LicenseServerList = new List<SlimLicenseServer>();

                // A null deny list is treated as empty so that the filter below can run unchanged.
                if (deniedServersIds == null)
                {
                    deniedServersIds = new List<int>(0);
                }

                // Example: servers with IDs 1, 2 and 3 and a deny list of [2] produce a list with
                // servers 1 and 3.
                foreach (var srv in licenseServerRepository.GetSlimLicenseServerDescriptionList().Where(x=> !deniedServersIds.Any(y=>y == x.ID)))
                {
                    LicenseServerList.Add( new SlimLicenseServer
                    {
                        ID = srv.ID,
                        Name = srv.Description,
                        IsEnabled = true
                    });
                }

                response = new LicenseServersListResponse
                {
                    LicenseServersList = LicenseServerList
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Error getting license servers list", ex);
            }
            return response;
        }

        /// <summary>
        /// Handles one chunk of a CSV upload; only the call carrying the last part parses and
        /// imports the file, while earlier calls just buffer data and reply "Waiting".
        /// </summary>
        internal static ImportUsersResponse ProcessImportUsers(SoapAnalyzer analyzer)
        {
            _logger.Debug("New request for import users");
            ImportUsersResponse response;
            List<ImportUsersValidationMessage> errorMessageList = new List<ImportUsersValidationMessage>();
            ImportUsersResponse res = new ImportUsersResponse();
            try
            {
                var request = analyzer.GetImportUsersRequest();

                // FilePartNumber equal to TotalFileParts marks the final chunk, and only then is
                // the whole text available.
                if (request.FilePartNumber == request.TotalFileParts)
                {
                    string fileString;
                    if (request.TotalFileParts == 1)
                    {
                        fileString = request.FileBinary;
                    }
                    else
                    {
                        // For multi-part uploads AddNextFilePart appends this last chunk to the
                        // buffered data and returns the combined text.
                        fileString = AddNextFilePart(request);
                    }
                    // RemoveEmptyEntries drops blank lines and the empty pieces that can appear
                    // between carriage return and line feed, so row numbers used in messages count
                    // only non-empty lines; a completely empty file leaves no lines, indexing the
                    // header throws, and the catch returns an Error result.
                    var linesArray = fileString.Split(new[] { Environment.NewLine, "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);

                    // The first line must match ImportColumnsHeader exactly after trimming;
                    // anything else rejects the whole file without touching users.
                    if (linesArray[0].Trim() == ImportColumnsHeader)
                    {
                        
                        var usersList = CreateUsersList(analyzer.CustomerName, linesArray, errorMessageList);

                        // Users are grouped by exact user name, so names that differ only in case
                        // are not treated as duplicates.
                        var duplicateNameList = usersList.GroupBy(x => x.UserName).Where(x => x.Count() > 1);
                        foreach (var item in duplicateNameList)
                        {
                            string rowList = String.Empty;

                            // The first occurrence is reported as the row and the later ones are
                            // listed; adding 2 converts a zero-based list position into a row
                            // number after the header, for example positions 0 and 3 give row 2
                            // with duplicates in row 5.
                            foreach (var i in item.Skip(1))
                            {
                                rowList += (usersList.IndexOf(i) + 2) + ",";
                            }
                            rowList = rowList.TrimEnd(',');

                            errorMessageList.Add(new ImportUsersValidationMessage
                            {
                                Row = usersList.IndexOf(item.First()) + 2,
                                AlertType = AlertType.DuplicateUsername,
                                AlertDesc = string.Format("The user {0}  in row {1} is duplicate with the users in rows: {2}.{3}", item.Key, (usersList.IndexOf(item.First()) + 2), rowList, Environment.NewLine)
                            });
                        }

                        // Any validation message, from parsing or duplicates, stops the import
                        // before UpdateUsers runs, so the database is changed either for the whole
                        // validated list or not at all by this step.
                        if (!errorMessageList.Any())
                        {
                            int updatedUsers = UpdateUsers(analyzer, usersList, errorMessageList);

                            // UpdateUsers adds a message per row that failed to save, so a
                            // non-empty list here means a partial import and the message reports
                            // how many rows succeeded.
                            if (!errorMessageList.Any())
                            {
                                res.Result = "Success";
                                res.Message = string.Format($"{updatedUsers} users were imported successfully");
                            }
                            else
                            {
                                res.Rows = JsonConvert.SerializeObject(errorMessageList);
                                res.Result = "Failure";
                                res.Message = string.Format($"{updatedUsers} from {usersList.Count} records were updated successfully");
                            }
                        }
                        else
                        {
                            res.Rows = JsonConvert.SerializeObject(errorMessageList);
                            res.Result = "ValidationFailure";
                            res.Message = "Validation has failed, none of the users was updated.";
                        }
                    }
                    else
                    {
                        res.Result = "Error";
                        res.Message = "Invalid file: To import users details use the export users CSV layout as a template." + Environment.NewLine;
                    }

                    // Once the final part has been processed, the buffered upload is removed from
                    // PartialFiles.
                    if (request.TotalFileParts > 1)
                    {
                        FilePart removed;
                        PartialFiles.TryRemove(request.FileId, out removed);
                    }
                }
                else
                {
                    // The first chunk creates a new buffer under a fresh GUID and returns that ID;
                    // every later non-final chunk must send it back as FileId so AddNextFilePart
                    // can find the buffer.
                    if (request.FilePartNumber == 1)
                    {
                        var newFileId = Guid.NewGuid().ToString();
                        PartialFiles[newFileId] = new FilePart()
                        {
                            Data = request.FileBinary,
                            PartsReceived = 1
                        };
                        res.FileId = newFileId;
                    }
                    else
                    {
                        AddNextFilePart(request);
                        res.FileId = request.FileId;
                    }
                    res.Result = "Waiting";
                }
                response = res;
                _logger.Debug($"Result for import users: {res.Result}, Messge: {JsonConvert.SerializeObject(errorMessageList)}");
            }
            catch (Exception ex)
            {
                // The error response carries the full exception text and any validation messages
                // collected before the failure.
                _logger.Error("Error importing users from csv file", ex);
                response = new ImportUsersResponse()
                {
                    Result = "Error",
                    Error = new BravaTia.Server.Services.DataContracts.Error()
                    {
                        Message = ex.ToString()
                    }, Message = ex.ToString(),
                    Rows = JsonConvert.SerializeObject(errorMessageList)
                };
            }
            return response;
        }

        /// <summary>
        /// Saves each parsed user, merging into an existing user with the same name or adding a new
        /// one, and returns how many rows were saved without an exception.
        /// </summary>
        private static int UpdateUsers(SoapAnalyzer analyzer, List<BravaTia.Server.DAL.Domain.User> usersList, List<ImportUsersValidationMessage> errorMessages)
        {
            // The row counter starts at 1 and is incremented before each user, so the first user
            // is reported as row 2, matching the numbering used by CreateUsersList.
            int i = 1;
            int usersUpdatedCount = 0;
            var usersDL = new UserRepository(analyzer.CustomerName);

            foreach (var csvUser in usersList)
            {
                i++;
                try
                {

                    var existingUser = usersDL.GetByUserName(csvUser.UserName, true, false, _logger);
                    // For an existing user only non-blank CSV values overwrite stored fields, so
                    // an empty CSV cell keeps the current value instead of clearing it.
                    if (existingUser != null)
                    {
                        if (!string.IsNullOrWhiteSpace(csvUser.FirstName))
                        {
                            existingUser.FirstName = csvUser.FirstName;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.LastName))
                        {
                            existingUser.LastName = csvUser.LastName;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.Department))
                        {
                            existingUser.Department = csvUser.Department;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.DisplayName))
                        {
                            existingUser.DisplayName = csvUser.DisplayName;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.Title))
                        {
                            existingUser.Title = csvUser.Title;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.PhoneNumber))
                        {
                            existingUser.PhoneNumber = csvUser.PhoneNumber;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.Office))
                        {
                            existingUser.Office = csvUser.Office;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.Description))
                        {
                            existingUser.Description = csvUser.Description;
                        }

                        if (!string.IsNullOrWhiteSpace(csvUser.Email))
                        {
                            existingUser.Email = csvUser.Email;
                        }

                        // A null character in IsValid means the CSV gave no validity value, so the
                        // stored status is kept.
                        if (csvUser.IsValid != '\0')
                        {
                            existingUser.IsValid = csvUser.IsValid;
                        }

                        // Groups and projects are replaced only when the CSV supplied at least
                        // one; an empty list leaves the existing memberships unchanged.
                        if (csvUser.Groups != null && csvUser.Groups.Any())
                        {
                            existingUser.Groups = csvUser.Groups;
                        }

                        if (csvUser.DefaultGroup != null)
                        {
                            existingUser.DefaultGroup = csvUser.DefaultGroup;
                        }

                        if (csvUser.Projects != null && csvUser.Projects.Any())
                        {
                            existingUser.Projects = csvUser.Projects;
                        }

                        if (csvUser.DefaultProject != null)
                        {
                            existingUser.DefaultProject = csvUser.DefaultProject;
                        }


                        usersDL.Update(existingUser);
                    }
                    else
                    {
                        // The ID is cleared so the repository adds the user as a new record
                        // instead of using any ID carried by the parsed object.
                        csvUser.ID = null;
                        usersDL.Add(csvUser);
                    }

                    // The counter is reached only when the update or add did not throw, so failed
                    // rows are excluded from the count.
                    usersUpdatedCount++;
                }
                catch (Exception ex)
                {
                    // Per-row failures are recorded as unknown errors and the loop continues with
                    // the next user.
                    errorMessages.Add(new ImportUsersValidationMessage
                    {
                        Row = i,
                        AlertType = AlertType.UnknownError,
                        AlertDesc = string.Format("An unknown error has occurred in row {0}.{1}", i, Environment.NewLine )
                    });
                    _logger.Error("Error updating user " + csvUser.UserName + " from csv file", ex);

                }
            }

            return usersUpdatedCount;
        }

        /// <summary>
        /// Parses the data rows of the CSV into user objects, adding validation messages for rows
        /// with the wrong column count or a missing user name; groups and projects are loaded once
        /// here and passed to CreateUser for every row.
        /// </summary>
        private static List<BravaTia.Server.DAL.Domain.User> CreateUsersList(string customerName, string[] linesArray, List<ImportUsersValidationMessage> errorMessages)
        {
            List<BravaTia.Server.DAL.Domain.User> usersToReturnList = new List<BravaTia.Server.DAL.Domain.User>();
            var groupRep = new GroupRepository(customerName);
            var projectRep = new ProjectRepository(customerName);
            IList<BravaTia.Server.DAL.Domain.Group> groupsList = groupRep.GetAll(true);
            IList<Project> projectsList = projectRep.GetAll();

            // Row numbers start after the header, so the first data line is row 2.
            int i = 1;
            foreach (var row in linesArray.Skip(1))
            {
                i++;

                // The pattern splits only on commas followed by an even number of quotes to the
                // end of the line, so commas inside quoted fields are kept; for example a,"b,c",d
                // becomes three fields, and after trimming quotes the middle one is b,c.
                var splitRow = Regex.Split(row, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");

                for (int j = 0; j < splitRow.Length; j++)
                {
                    splitRow[j] = splitRow[j].Trim().Trim('"');
                }

                // Only rows with exactly ImportColumnsCount fields are turned into users; the
                // first field is the user name.
                if (splitRow.Length == ImportColumnsCount)
                {
                   
                    var userName = splitRow[0];

                    if (String.IsNullOrWhiteSpace(userName))
                    {
                        errorMessages.Add(new ImportUsersValidationMessage
                        {
                            Row = i,
                            AlertType = AlertType.InvalidRecord,
                            AlertDesc = string.Format("Row {0} is missing  Username.{1}", i, Environment.NewLine)
                        });
                    }
                    else
                    {
                        // Rows with a user name are always added to the list; CreateUser receives
                        // the error list and row number for reporting problems in the other
                        // fields.
                        var user = CreateUser(i, userName, splitRow, errorMessages, groupsList, projectsList);
                        usersToReturnList.Add(user);
                    }
                }
                else if (!string.IsNullOrWhiteSpace(row))
                {
                    errorMessages.Add(new ImportUsersValidationMessage
                    {
                        Row = i,
                        AlertType = AlertType.InvalidRecord,
                        AlertDesc = String.Format("The columns in row {0} are not matching the number of columns in the document, it might be less or more columns then the CSV header.{1}", i, Environment.NewLine)
                    });
                }
            }
            return usersToReturnList;
        }
    }
}
