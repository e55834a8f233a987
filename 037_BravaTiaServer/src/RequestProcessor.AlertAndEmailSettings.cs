/*
 * Handles server requests for editing alert rule conditions and destinations, reading alert
 * metadata, reading and writing email notification flags, email/SMS account settings, port
 * settings and denial-tracking settings, and sending throttled test email and SMS messages. Each
 * handler gets its typed request from the SoapAnalyzer and works against per-customer state in
 * CustomerMapper.Map, keyed by analyzer.CustomerName: the alerts handler, the config service and
 * the last-test timestamps. Failures are mostly returned in the response's Error field rather than
 * thrown. Admin-panel handlers first pass a named permission through CheckPermissionAllowed and
 * answer with a NotAllowedInEMSAccount error when it is refused.
 */
using log4net;
using FirebirdSql.Data.FirebirdClient;
using NHibernate;
using NHibernate.Exceptions;
using BravaTia.LicenseManager;
using BravaTia.Server.DAL.ACL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.ACL.Repositories;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Runtime.Caching;
using System.ServiceModel;
using System.Text;
using System.ServiceModel.Web;
using System.Web.Script.Serialization;
using System.Data.SqlClient;
using System.Web;
using AlertRuleCondition = BravaTia.Server.DAL.Domain.AlertRuleCondition;
using AlertRuleDestination = BravaTia.Server.DAL.Domain.AlertRuleDestination;



namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {

        #region PUBLIC

        #region Alert Rules
        /// <summary>
        /// Loads the rule, applies added and updated conditions and destinations to its in-memory
        /// collections, saves the rule once with repository.Update, and only then deletes the
        /// removed conditions and destinations through separate repository calls. A null request
        /// returns an empty response with no error. Licensing skips and configuration warnings set
        /// result.Error but do not stop the save, so a response can carry an error while the rule
        /// was still updated.
        /// </summary>
        internal static BaseResponse ProcessUpdateAlertRuleComponents(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetUpdateAlertRuleConditionsRequest();
                if (request != null)
                {
                    var repository = new AlertRuleRepository(analyzer.CustomerName);
                    // When no rule matches RuleID, nothing is changed and the else branch below
                    // reports the missing ID.
                    var rule = repository.GetByID(request.RuleID, true);
                    if (rule != null)
                    {
                        // PrepareConfigValues runs before the email and SMS fields are read. Email
                        // counts as configured only when the sending address and SMTP host are
                        // non-blank and the port is above zero, so port 0 means not configured.
                        // SMS needs the username, API id and server URL all non-blank.
                        CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.PrepareConfigValues();
                        bool isEmailConfigured = !CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.EmailSendingAddress.IsNullOrWhiteSpace() && !CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.EmailSmtpHost.IsNullOrWhiteSpace() && CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.EmailSmtpPort > 0;
                        bool isSmsConfigured = !CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.SmsUsername.IsNullOrWhiteSpace() && 
                                               !CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.SmsClickatellApiId.IsNullOrWhiteSpace() && 
                                               !CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.SmsServerUrl.IsNullOrWhiteSpace();

                        // A rule loaded without collections gets empty lists, so the Add calls
                        // below do not throw.
                        if (rule.Conditions == null)
                        {
                            rule.Conditions = new List<AlertRuleCondition>();
                        }
                        if (rule.Destinations == null)
                        {
                            rule.Destinations = new List<AlertRuleDestination>();
                        }

                        // Undefined condition types are dropped silently. Without an alerts
                        // licence only NotConnectedLicenseManagers conditions are accepted, and
                        // the others are dropped without any error in the response.
                        if (request.AddedConditions != null && request.AddedConditions.Count > 0)
                        {
                            foreach (var c in request.AddedConditions)
                            {
                                if(c.Type != AlertRuleConditionType.Undefined)
                                {
                                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsAlertsLicensed || c.Type == AlertRuleConditionType.NotConnectedLicenseManagers)
                                    {
                                        var ruleCondition = new AlertRuleCondition();
                                        ruleCondition.CopyFrom(c);
                                        ruleCondition.Rule = rule;
                                        rule.Conditions.Add(ruleCondition);
                                    }
                                }
                            }
                        }
                        if (request.UpdatedConditions != null && request.UpdatedConditions.Count > 0)
                        {
                            // Updates replace by ID. Existing conditions whose ID is not in the
                            // update list are kept, and a fresh copy of each updated condition is
                            // appended. An updated condition that fails the type or licence filter
                            // is therefore removed from the rule. Example: a rule with IDs 1, 2
                            // and 3 gets an update for 2 with type Undefined, and ends up with
                            // only 1 and 3.
                            IEnumerable<int> updatedIds = request.UpdatedConditions.Select(uc => uc.ID);
                            var unUpdatedConditions = rule.Conditions.Where(c => !updatedIds.Contains(c.ID)).ToList();
                            foreach (var c in request.UpdatedConditions)
                            {
                                if (c.Type != AlertRuleConditionType.Undefined)
                                {
                                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsAlertsLicensed || c.Type == AlertRuleConditionType.NotConnectedLicenseManagers)
                                    {
                                        var ruleCondition = new AlertRuleCondition();
                                        ruleCondition.CopyFrom(c);
                                        ruleCondition.Rule = rule;
                                        unUpdatedConditions.Add(ruleCondition);
                                    }
                                }
                            }
                            rule.Conditions = unUpdatedConditions;
                        }


                        // A ServerProgram destination, or a broker LM command set to custom, needs
                        // the custom-commands licence. Without it that destination is skipped, the
                        // error is recorded in result.Error, and the loop continues, so the other
                        // destinations are still added and saved.
                        if (request.AddedDestinations != null && request.AddedDestinations.Count > 0)
                        {
                            foreach (var d in request.AddedDestinations)
                            {
                                if ((d.Type == AlertRuleDestinationType.ServerProgram || (d.Type == AlertRuleDestinationType.BrokerLMCommand && d.BrokerCommand == BrokerCommands.custom)))
                                {
                                    if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsCustomCommandsLicensed)
                                    {
                                        string errMsg = CUSTOM_COMMANDS_NOT_LICENSED_MSG;
                                        _logger.Info(errMsg);
                                        result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, errMsg).Error;
                                        continue;
                                    }
                                }

                                var ruleDestination = new AlertRuleDestination();
                                // The destination copy takes the customer id from the request's
                                // BaseInfo, so BaseInfo must be present here.
                                ruleDestination.CopyFrom(d, request.BaseInfo.CustomerId);
                                ruleDestination.Rule = rule;
                                rule.Destinations.Add(ruleDestination);
                            }
                        }
                        if (request.UpdatedDestinations != null && request.UpdatedDestinations.Count > 0)
                        {
                            // Uses the same replace-by-ID as for conditions: a destination that is
                            // updated but then skipped for licensing is removed from the rule
                            // rather than left as it was.
                            IEnumerable<int> updatedIds = request.UpdatedDestinations.Select(uc => uc.ID);
                            var unUpdatedDestinations = rule.Destinations.Where(c => !updatedIds.Contains(c.ID)).ToList();
                            foreach (var d in request.UpdatedDestinations)
                            {
                                if ((d.Type == AlertRuleDestinationType.ServerProgram || (d.Type == AlertRuleDestinationType.BrokerLMCommand && d.BrokerCommand == BrokerCommands.custom)))
                                {
                                    if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsCustomCommandsLicensed)
                                    {
                                        string errMsg = CUSTOM_COMMANDS_NOT_LICENSED_MSG;
                                        _logger.Error(errMsg);
                                        result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, errMsg).Error;
                                        continue;
                                    }
                                }

                                var ruleDestination = new AlertRuleDestination();
                                ruleDestination.CopyFrom(d, request.BaseInfo.CustomerId);
                                ruleDestination.Rule = rule;
                                unUpdatedDestinations.Add(ruleDestination);
                            }
                            rule.Destinations = unUpdatedDestinations;
                        }

                        // Only outside SaaS mode, the request is checked for email or SMS
                        // destinations that were added or updated while that channel is not
                        // configured. Because of the else-if, the SMS warning appears only when no
                        // email warning was raised. Either warning overwrites any licensing error
                        // set above, and the rule is still saved.
                        if (!CustomerMapper.SaasMode)
                        {
                            if (!isEmailConfigured && ((!request.AddedDestinations.IsNullOrEmpty() && request.AddedDestinations.Any(d => d.Type == AlertRuleDestinationType.Email))
                            || (!request.UpdatedDestinations.IsNullOrEmpty() && request.UpdatedDestinations.Any(d => d.Type == AlertRuleDestinationType.Email))))
                            {
                                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Warning, "An Email Account settings are not fully configured and might not work properly. Please goto Administration Panel -> Email/SMS and check it.").Error;
                            }
                            else if (!isSmsConfigured && ((!request.AddedDestinations.IsNullOrEmpty() && request.AddedDestinations.Any(d => d.Type == AlertRuleDestinationType.SMS))
                            || (!request.UpdatedDestinations.IsNullOrEmpty() && request.UpdatedDestinations.Any(d => d.Type == AlertRuleDestinationType.SMS))))
                            {
                                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.Warning, "SMS Account settings are not fully configured and might not work properly. Please goto Administration Panel -> Email/SMS and check it.").Error;
                            }
                        }

                        // The UTC timestamp is set just before the single Update call, which
                        // persists both the rule fields and its rebuilt collections.
                        rule.LastUpdateTime = DateTime.UtcNow;
                        repository.Update(rule);

                        // Deletions by ID run only after Update succeeds. If Update throws,
                        // nothing is deleted. If a deletion throws, the catch reports the generic
                        // failure even though Update has already run.
                        if (request.DeletedConditions != null && request.DeletedConditions.Count > 0)
                        {
                            repository.RemoveConditions(request.DeletedConditions);
                        }
                        if (request.DeletedDestinations != null && request.DeletedDestinations.Count > 0)
                        {
                            repository.RemoveDestinations(request.DeletedDestinations);
                        }
                    }
                    else
                    {
                        result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, $"Can't find the rule with ID: {request.RuleID}.").Error;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update alert rule's components", ex);
                // The whole result is replaced, so any earlier licensing error or configuration
                // warning is lost from the response and only the logged exception keeps the
                // detail.
                result = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, "Failed to update alert rule's components");
            }
            return result;
        }

        /// <summary>
        /// Returns the alerts handler's condition definitions as they are, without reading a
        /// request or checking permissions.
        /// </summary>
        internal static AlertRuleConditionDefinitionsResponse ProcessGetAlertRuleConditionDefinitions(SoapAnalyzer analyzer)
        {
            return new AlertRuleConditionDefinitionsResponse() { RuleConditionDefinitions = CustomerMapper.Map[analyzer.CustomerName].AlertsHandler.RuleConditionDefinitions };
        }
        
        /// <summary>
        /// Looks up the description by AlertID in the console alert repository. A null request
        /// returns a response with no description and no error.
        /// </summary>
        internal static BravaTia.Server.Services.DataContracts.AlertDescriptionResponse ProcessGetAlertDescription(SoapAnalyzer analyzer)
        {
            var result = new AlertDescriptionResponse();
            var request = analyzer.GetAlertDescriptionRequest();
            if (request != null)
            {
                var repository = new ConsoleAlertRepository(analyzer.CustomerName);
                result.Description = repository.GetAlertDescription(request.AlertID);
            }
            return result;
        }

        #endregion

        // get email notifications settings request - user menu
        internal static EmailNotificationsSettingsResponse GetEmailNotificationsSettings(SoapAnalyzer analyzer)
        {
            // Reads five per-customer flags from the config service. Each flag defaults to false
            // when its key has no value.
            _logger.Debug("Getting email notifications settings");

            var response = new EmailNotificationsSettingsResponse();

            analyzer.GetEmailNotificationsSettingsRequest();

            try
            {
                // Any exception from getting the config service or reading a key is turned into a
                // generic error. The flags already set stay in the response.
                var configService = GetConfigService(analyzer);

                response.EmailNotification = configService.GetBool("send_email_alerts", false);
                response.PerformanceImprovement = configService.GetBool("send_performance_improvement", false);
                response.LicenseViolations = configService.GetBool("send_license_violations", false);
                response.CheckServerUpdates = configService.GetBool("server_check_for_updates", false);
                response.UsabilityReport = configService.GetBool("send_usability_report", false);

                _logger.Debug("Getting email notifications settings finished");
            }
            catch (Exception e)
            {
                var errorMsg = "Failed to get email notifications settings";

                _logger.Error(errorMsg, e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, errorMsg).Error;
            }

            return response;
        }

        internal static ResultResponse UpdateEmailNotificationsSettings(SoapAnalyzer analyzer)
        {
            _logger.Debug("Trying to update email notifications settings");

            var response = new ResultResponse();
            // The request is parsed outside the try, but its fields are only used inside it, so a
            // null request ends in the catch and is reported as a generic failure.
            var request = analyzer.GetUpdateEmailNotificationsSettingsRequest();

            try
            {
                var configService = GetConfigService(analyzer);

                // The non-short-circuit & makes all five SetValue calls run even after one returns
                // false. Status is true only if every write succeeded. Example: if the third write
                // fails, the fourth and fifth are still written and Status is false.
                response.Status = configService.SetValue("send_email_alerts", request.SendEmailNotification)
                                  & configService.SetValue("send_performance_improvement", request.PerformanceImprovement)
                                  & configService.SetValue("send_license_violations", request.LicenseViolations)
                                  & configService.SetValue("server_check_for_updates", request.CheckServerUpdates)
                                  & configService.SetValue("send_usability_report", request.UsabilityReport);

                _logger.Debug($"Update email notifications settings result: {response.Status}");
            }
            catch (Exception e)
            {
                var errorMsg = "Failed to update email notifications settings";

                _logger.Error(errorMsg, e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, errorMsg).Error;
            }
            
            return response;
        }

        // request for email/sms settings - admin panel
        internal static EmailSMSSettingsResponse ProcessGetEmailSMSSettings(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var result = new EmailSMSSettingsResponse();
            // Read permission returns every entry in the SMTP_Configuration category, passed to
            // the response builder.
            if (CheckPermissionAllowed("configuration_form_read", loginSession, useACL))
            {
                result = SoapBuilder.BuildGetEmailSMSSettingsResponse(CustomerMapper.Map[analyzer.CustomerName].Config.GetConfigByCategory(ConfigurationCategory.SMTP_Configuration));
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to view Email/SMS configuration ");
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotAllowedInEMSAccount, "You do not have permissions to view Email/SMS configuration").Error;
            }
            return result;
        }

        // set email/sms settings - admin panel
        internal static BaseResponse ProcessUpdateEmailSMSSettings(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var result = new BaseResponse();
            // Needs update permission. Only entries whose value differs from the stored one are
            // written. Any config name that arrives is accepted, with no check against a list. A
            // null list writes nothing and returns no error.
            if (CheckPermissionAllowed("configuration_form_update", loginSession, useACL))
            {
                List<SettingConfigResponse> configList = analyzer.GetUpdateEmailSMSSettingsRequest();
                if (configList != null)
                {
                    foreach (SettingConfigResponse config in configList)
                    {
                        if (CustomerMapper.Map[analyzer.CustomerName].Config.Get(config.ConfigName) != config.ConfigVal)
                        {
                            CustomerMapper.Map[analyzer.CustomerName].Config.SetValue(config.ConfigName, config.ConfigVal);
                        }
                    }
                    // After any non-null list is processed, email_settings_tested is set to true,
                    // whether or not values changed and without sending a test.
                    SetEmailSettingsTestResult(analyzer, true);
                }
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to update Email/SMS configuration");
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotAllowedInEMSAccount, "You do not have permissions to update Email/SMS configuration").Error;
            }
            return result;
        }

        /// <summary>
        /// Sends a test mail using the SMTP values in the request rather than the stored
        /// configuration. It is throttled per customer by LastEmailTestTime. Example: the last
        /// success is at time t and a request comes at t+45 s, so t+60 s is still later than now
        /// and the request is refused. At t+61 s it is allowed.
        /// </summary>
        internal static BaseResponse ProcessTestEmailSettings(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            var request = analyzer.GetTestEmaiSettingsRequest();
            try
            {
                int emailTestTimeout = 60; // sec
                if (CustomerMapper.Map[analyzer.CustomerName].LastEmailTestTime != null && CustomerMapper.Map[analyzer.CustomerName].LastEmailTestTime.Value.AddSeconds(emailTestTimeout) > DateTime.UtcNow)
                {
                    _logger.Warn($"Testing an Email account is restricted to once in {emailTestTimeout} seconds");
                    result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, $"Testing an Email account is restricted to once in {emailTestTimeout} seconds").Error;
                }
                else
                {
                    const string messageBody = "Dear User,<br/>This message is a test message sent by BravaTia© server.<br/>If you are not supposed to receive this message, please contact your system administrator.<br/>Regards,<br/>BravaTia© team.";

                    var mailWorker = SendTestEmail(request.EmailSmtpHost, request.EmailSmtpPort, request.EmailUsername, request.EmailPwd, request.EmailEnableSSL, request.EmailSendingAddress, request.NotificationRecipientAddress, messageBody);
                    // A null worker or a failed send is turned into an exception. It uses the
                    // worker's own exception first, then an exception made from its error message,
                    // then a generic one. The catch below logs it and returns only a generic
                    // message, so the detail reaches the log only.
                    if (mailWorker == null || mailWorker.LastSentFailed())
                    {
                        throw mailWorker?.LastSendingException ?? new Exception(mailWorker?.LastSendingErrorMessage ?? "Error occured in testing SMTP server");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to send a test mail to: " + request.NotificationRecipientAddress, e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, $"Failed to send a test mail to: {request.NotificationRecipientAddress}").Error;
            }

            // The timestamp is refreshed only on success. Throttled and failed attempts leave it
            // unchanged, so they do not restart the 60-second window.
            if (result.Error == null)
            {
                CustomerMapper.Map[analyzer.CustomerName].LastEmailTestTime = DateTime.UtcNow;
            }
            return result;
        }

        /// <summary>
        /// Builds the mail server settings from the given arguments and asks MailWorker for a
        /// worker. If none is returned, no mail is sent and null is returned, which the caller
        /// treats as a failure. The body is sent as HTML with a fixed subject, and the
        /// StringBuilder passes the body on unchanged.
        /// </summary>
        private static MailWorker SendTestEmail(string host, int? port, string username, string pwd, bool enableSSL, string sendingAddress, string recipientAddress, string messageBody)
        {
            var mailServerSettings = new MailServerSettings
            {
                Host = host,
                Port = port,
                UserName = username,
                Password = pwd,
                EnableSsl = enableSSL
            };
            var mailWorker = MailWorker.GetMailWorker(mailServerSettings);

            const string Subject = "BravaTia© test message";
            var messageBodyForSettings = new StringBuilder(messageBody);

            mailWorker?.SendMail(new MailParameters
            {
                From = sendingAddress,
                To = recipientAddress,
                Subject = Subject,
                Msg = messageBodyForSettings.ToString(),
                IsBodyHtml = true
            });

            return mailWorker;
        }

        /// <summary>
        /// Writes the email_settings_tested flag through the config service for the analyzer's
        /// customer.
        /// </summary>
        private static void SetEmailSettingsTestResult(IAnalyzer analyzer, bool testSucceed)
        {
            GetConfigService(analyzer).SetValue("email_settings_tested", testSucceed);
        }

        /// <summary>
        /// Sends a test SMS using the account values in the request, with the same per-customer
        /// 60-second throttle as email, stored in LastSMSTestTime. A false return from SendSMS
        /// gives an "account is not valid" error. An exception gives a generic failure. Either way
        /// the timestamp is left unchanged.
        /// </summary>
        internal static BaseResponse ProcessTestSmsSettings(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            var request = analyzer.GetTestSMSSettingsRequest();
            try
            {
                int smsTestTimeout = 60; // sec
                if (CustomerMapper.Map[analyzer.CustomerName].LastSMSTestTime != null && CustomerMapper.Map[analyzer.CustomerName].LastSMSTestTime.Value.AddSeconds(smsTestTimeout) > DateTime.UtcNow)
                {
                    _logger.Warn($"Testing a SMS account is restricted to once in {smsTestTimeout} seconds");
                    result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, $"Testing a SMS account is restricted to once in {smsTestTimeout} seconds").Error;
                }
                else
                {
                    string messageToSend = "BravaTia test message";
                    var smsSender = new SmsSender();
                    if (!smsSender.SendSMS(request.SmsUsername, request.SmsPwd, request.RecepientPhone, request.SmsClickatellApiId, request.SmsUseUnicode, request.SmsServerUrl, messageToSend))
                    {
                        result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, "SMS account is not valid").Error;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to send a test sms", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralError, "Failed to send a test sms").Error;
            }

            if (result.Error == null)
            {
                CustomerMapper.Map[analyzer.CustomerName].LastSMSTestTime = DateTime.UtcNow;
            }
            return result;
        }

        // ports
        internal static PortsSettingsResponse ProcessGetPortsSettings(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            // This handler throws on a null analyzer instead of returning an error response.
            if (analyzer == null)
            {
                throw new ArgumentNullException(nameof(analyzer));
            }

            var result = new PortsSettingsResponse();
            if (CheckPermissionAllowed("configuration_form_read", loginSession, useACL))
            {
                ConfigService configService = CustomerMapper.Map[analyzer.CustomerName].Config;
                // Ten port and security keys are read in one GetValues call and handed to the
                // response builder. The builder is passed values looked up by these exact names.
                string[] configurationNames = { "ui_listener_port", "ui_listener_secure", "agent_listener_port", "agent_listener_secure", "logging_listener_port", "logging_listener_secure", "api_service_port", "api_port_secured", "router_port_secured", "router_service_port" };
                result = SoapBuilder.BuildGetPortsSettingsResponse(configService.GetValues(configurationNames));
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to view Ports Settings configuration ");
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotAllowedInEMSAccount, "You do not have permissions to view Ports Settings configuration").Error;
            }
            return result;
        }
        // denials settings
        internal static DenialsSettingsResponse ProcessGetDenialsSettings(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var result = new DenialsSettingsResponse();
            // The denials settings are guarded by the administration menu permission, not the
            // configuration form permissions used for email, SMS and ports.
            if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
            {
                ConfigService configService = CustomerMapper.Map[analyzer.CustomerName].Config;
                string[] configurationNames = { "track_true_denials_only", "denial_usage_tolerance_interval" };
                result = SoapBuilder.BuildGetDenialsSettingsResponse(configService.GetValues(configurationNames));
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to view Administration Panel settings");
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotAllowedInEMSAccount, "You do not have permissions to view Administration Panel settings").Error;
            }
            return result;
        }
        // set denials settings
        internal static BaseResponse ProcessUpdateDenialsSettings(SoapAnalyzer analyzer, LoginSession loginSession, bool useACL)
        {
            var result = new BaseResponse();
            if (CheckPermissionAllowed("control_panel_menu_administration", loginSession, useACL))
            {
                // Uses the same permission as the read handler. Only values that differ from the
                // stored ones are written, and a null list writes nothing and returns no error.
                List<SettingConfigResponse> configList = analyzer.AnalyzeUpdateDenialsSettingsRequest();
                if (configList != null)
                {
                    string[] configurationNames = { "track_true_denials_only", "denial_usage_tolerance_interval" };
                    foreach (SettingConfigResponse config in configList)
                    {
                        // Only the two denial keys can be written. Null entries and any other
                        // names are logged as warnings and skipped, so this request cannot change
                        // unrelated configuration.
                        if (config == null || !configurationNames.Contains(config.ConfigName))
                        {
                            _logger.Warn("Ignoring update of configuration value '" + config?.ConfigName + "' which is not a denials setting");
                            continue;
                        }
                        if (CustomerMapper.Map[analyzer.CustomerName].Config.Get(config.ConfigName) != config.ConfigVal)
                        {
                            CustomerMapper.Map[analyzer.CustomerName].Config.SetValue(config.ConfigName, config.ConfigVal);
                        }
                    }
                }
            }
            else
            {
                _logger.Error("User " + loginSession.SessionUser.UserName + " does not have permissions to update Administration Panel settings");
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.NotAllowedInEMSAccount, "You do not have permissions to update Administration Panel settings").Error;
            }
            return result;
        }
        #endregion
    }
}
