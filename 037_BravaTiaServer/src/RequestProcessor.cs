/*
 * Request handlers for a SOAP server: each takes a SoapAnalyzer for one customer's call, reads the
 * typed request from it, works through the licensing manager, per-customer configuration,
 * repositories or LoggingTools, and returns a response object. Most handlers catch any exception,
 * log it and put a TECHNICAL_ERROR message in the response's Error rather than rethrowing. The
 * full-logging handlers work together: ProcessGetFullLoggingSettings builds a list of due dates
 * that uses -1 for the general log and -99 for LDAP logs, and the setter handlers read those same
 * IDs back. Each setter creates one CancellationTokenSource and passes it both to the logging
 * change and to the delayed task that later reverts it.
 */
using log4net;
using BravaTia.LicenseManager.Shared.Domain;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Shared.Public;
using BravaTia.Server.Properties;
using BravaTia.Shared;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Runtime.CompilerServices;
using NHibernate;
using BravaTia.Shared.Enums;
using CsvHelper.Configuration;
using System.Runtime.Caching;
using FirebirdSql.Data.FirebirdClient;


using System.Web.UI.WebControls;
using Tools = BravaTia.Shared.Public.Tools;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Private Members
        private const string ERROR_AGENT_PROCEDURE_EXISTS = "Agent procedure with that name already exists";
        private const string ERROR_AGENT_PROCEDURE_NO_STEPS = "Agent procedure should include at least one step.";

        /// <summary>
        /// Public, unlike the neighbouring messages, so code outside this class can report that
        /// agent scripts are ignored.
        /// </summary>
        public const string ERROR_AGENT_SCRIPTS_NOT_LICENSED = "Agents Scripts are not licensed and will be ignored.";
        private const string _AGREE_TO_FIX_USAGE_ABOVE_TOTAL = "1";

        private const string _FIX_USAGE_ABOVE_TOTAL_VAR_NAME = "$JALDEREN09122014";

        public const string CUSTOM_COMMANDS_NOT_LICENSED_MSG = "Custom Commands are not licensed and will be ignored.";

        private static int _newAdminID;

        private const string CsvFormat = "csv";

        private const int FailedLoginTimeout = 5000;
        /// <summary>
        /// Must stay equal to the number of comma-separated names in ImportColumnsHeader, which has
        /// 15.
        /// </summary>
        private const int ImportColumnsCount = 15;
        //Columns with index numbers from 0 to 14: NAME, FIRSTNAME, LASTNAME, DEPARTMENT, DISPLAYNAME, TITLE, PHONE, OFFICE, DESCRIPTION, EMAIL, ENABLE, GROUPS, DEFAULTGROUP, PROJECTS, DEFAULTPROJECT
        private const string ImportColumnsHeader = "Username,First Name,Last Name,Department,Display Name,Title,Phone,Office,Description,Email,Enabled,Groups,Default Group,Projects,Default Project";

        #endregion


        #region Internal Methods

        /// <summary>
        /// Collects license manager details, feature availability, license type, product, master
        /// ID, expiration and version from the customer's licensing instance into one overview
        /// response.
        /// </summary>
        internal static BravaTiaLicenseOverviewResponse ProcessGetBravaTiaLicenseOverview(SoapAnalyzer analyzer)
        {
            var result = new BravaTiaLicenseOverviewResponse();
            try
            {
                var bravaTiaInstance = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
                // When no instance exists the failure is only logged, and the response goes back
                // with no Error set.
                if (bravaTiaInstance != null)
                {
                    var licManagerDetails = bravaTiaInstance.GetLicenseManagerDetails();
                    if (licManagerDetails != null)
                    {
                        result.LicenseManagerName = licManagerDetails.ServerName;
                        result.LicenseManagerMacAddress = licManagerDetails.MacAddress;
                    }

                    var features = bravaTiaInstance.GetFeatureAvailability();
                    if (features != null && features.Count > 0)
                    {
                        foreach (var f in features)
                        {
                            if (f.Features != null && f.Features.Count > 0)
                            {
                                foreach (var feature in f.Features)
                                {
                                    // Expiration dates later than the permanent-license date are
                                    // capped to that date, so every date beyond the cap reports as
                                    // the same permanent value.
                                    if (feature.ExpirationDate > Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                                    {
                                        feature.ExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                                    }
                                }
                            }
                        }
                    }

                    result.EffectiveFeatures = features;
                    result.BravaTiaLicenseType = bravaTiaInstance.BravaTiaLicenseType;
                    result.BravaTiaLicensingProduct = bravaTiaInstance.BravaTiaLicensingProduct;
                    result.MasterID = bravaTiaInstance.MasterId;

                    var expirationDate = bravaTiaInstance.BravaTiaLicExpirationDate;                    
                    // The overall license expiration gets the same cap before it is converted from
                    // UTC to the caller's time zone through the request header.
                    if (expirationDate > Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                    {
                        expirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                    }
                    result.BravaTiaLicExpirationDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(expirationDate, analyzer.ReqHeader);
                    result.Version = bravaTiaInstance.Version;

                    // The billing cart URL is filled only in SaaS mode; otherwise it stays unset.
                    if (CustomerMapper.SaasMode)
                    {
                        result.BillingCartURL = CustomerMapper.Map[analyzer.CustomerName].BillingCartURL;
                    }

                }
                else
                {
                    _logger.Error("Failed to process BravaTia License Overview request: BravaTiaLicensingManager.Instance is null");
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to process BravaTia License Overview request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process BravaTia License Overview request").Error;
            }
            return result;
        }

        /// <summary>
        /// Builds the due-date list that the setter handlers use: one "All Log" row with ID -1, or
        /// one row per license server at full logging, plus an LDAP row with ID -99.
        /// </summary>
        internal static FullLoggingSettingsResponse ProcessGetFullLoggingSettings(SoapAnalyzer analyzer)
        {
            var result = new FullLoggingSettingsResponse();
            try
            {
                // General full logging counts as on only when the root logging level equals All.
                result.IsGeneralFullLoggingOn = LoggingTools.GetRootLoggingLevel() == LoggingLevel.All;
                result.LoggerConfigFile = Settings.Default.logger_config_file;
                result.IsLDAPLicensed = BravaTiaLicensingManager.Instance("none").IsLDAPLicensed;

                var generalMaxLoggingDate = GetMaxLoggingDate(analyzer);

                result.LMServersFullLoggingDueDates = new List<ServerFullLoggingDueDate>();

                // all log - General
                if (result.IsGeneralFullLoggingOn && generalMaxLoggingDate > DateTime.UtcNow)
                {
                    result.GeneralFullLoggingDueDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(generalMaxLoggingDate, analyzer.ReqHeader);

                    result.LMServersFullLoggingDueDates.Add(new ServerFullLoggingDueDate()
                    {
                        ServerId = -1,
                        ServerDescription = "All Log",
                        DueDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(generalMaxLoggingDate, analyzer.ReqHeader)
                    });

                    return result;
                }
                else // all log switched off or all log will expire later
                {
                    // LM Servers Full Logging settings
                    var licenseServersIds = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.LMHandlers
                        .Where(lm => lm.GetLogLevel() == LoggingLevel.All.ToString())
                        .Select(lm => lm.ConfigServer.ID)
                        .ToList();

                    // Only handlers whose current log level string matches All are queried, by
                    // their configured server ID.
                    if (!licenseServersIds.IsNullOrEmpty())
                    {
                        var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);

                        foreach (var logSetting in licenseServerRepository.GetLicenseServersLog(licenseServersIds).ToList())
                        {
                            // A server whose end time equals the general end time is skipped, so
                            // it does not show up as a separate row next to the general setting.
                            if (generalMaxLoggingDate.HasValue && generalMaxLoggingDate == logSetting.MaxFullLogTime)
                            {
                                continue;
                            }

                            // A server whose end time has already passed still gets a row, but
                            // with a null DueDate.
                            result.LMServersFullLoggingDueDates.Add(new ServerFullLoggingDueDate()
                            {
                                ServerId = logSetting.ID,
                                ServerDescription = logSetting.Description,
                                DueDate = logSetting.MaxFullLogTime > DateTime.UtcNow ? SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(logSetting.MaxFullLogTime, analyzer.ReqHeader) : null,
                            });
                        }
                    }
                }

                // LDAP
                var ldapMaxLoggingDate = GetConfigDateTime(analyzer, "max_LDAP_logging_time");
                // LDAP full logging is listed only while its configured end time is in the future;
                // a missing value compares as false.
                if (ldapMaxLoggingDate > DateTime.UtcNow)
                {
                    result.LMServersFullLoggingDueDates.Add(new ServerFullLoggingDueDate()
                    {
                        ServerId = -99,
                        ServerDescription = "LDAP Logs",
                        DueDate = SoapBuilder.ConvertDateTimeFromUTCToSystemTimeZone(ldapMaxLoggingDate, analyzer.ReqHeader)
                    });
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to process GetFullLoggingSettings request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process GetFullLoggingSettings request").Error;
            }

            return result;
        }

        /// <summary>
        /// Reads the general full-logging end time from the customer's configuration; the result is
        /// nullable and callers compare it against UtcNow.
        /// </summary>
        private static DateTime? GetMaxLoggingDate(SoapAnalyzer analyzer)
        {
            string settingKey = "max_full_logging_time";
            return CustomerMapper.Map[analyzer.CustomerName].Config.GetDateTime(settingKey);
        }

        /// <summary>
        /// Turns general full logging on for the requested number of minutes and schedules a task
        /// that turns it off again.
        /// </summary>
        internal static BaseResponse ProcessSetFullLogging(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetRequest<SetFullLoggingRequest>();

                // The same source is given to LoggingTools and its token to the delayed task, so
                // cancelling the source also cancels the pending revert.
                var delayedTaskSource = new CancellationTokenSource();

                if (request.LoggingPeriodInMinutes > 0)
                {
                    // Before general logging is switched on, every row from the current settings
                    // is passed to the reset, so per-server full logging is turned off first.
                    var getFullLoggingSettingsResponse = ProcessGetFullLoggingSettings(analyzer);
                    ResetAllLicenseServerLogs(analyzer.CustomerName, getFullLoggingSettingsResponse, delayedTaskSource);

                    LoggingTools.SetLoggingLevel(analyzer.CustomerName, true, DateTime.UtcNow.AddMinutes(request.LoggingPeriodInMinutes), delayedTaskSource);
                }

                // The revert task is scheduled whatever the period is; for a period of 0 no enable
                // step runs and the computed delay is zero.
                TaskTools.RunDelayedTask(_ =>
                {
                    LoggingTools.SetLoggingLevel(analyzer.CustomerName, false, null, delayedTaskSource);
                },
                // Here we use milliseconds because RunDelayedTask accepts delay in ms, not minutes
                TimeSpan.FromMilliseconds(request.LoggingPeriodInMinutes * 1000 * 60),
                delayedTaskSource.Token);

            }
            catch (Exception e)
            {
                _logger.Error("Failed to process Set Full Logging request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process Set Full Logging request").Error;
            }

            return result;
        }

        /// <summary>
        /// Handles one row of the list from ProcessGetFullLoggingSettings: a non-negative ServerId
        /// targets that license server, while -1 and -99 are the general and LDAP rows.
        /// </summary>
        internal static BaseResponse ProcessSetLMServerFullLogging(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetRequest<SetLMServerFullLoggingRequest>();

                var delayedTaskSource = new CancellationTokenSource();

                if (request.ServerId > -1) 
                // change full-logging settings for one 'server Id'
                {
                    ServerLoggerNeeded serverLoggerNeeded;

                    DateTime? fullLoggingEndDate = null;
                    // A period of 0 or less disables full logging for that server and passes a
                    // null end date.
                    var enableLogging = request.LoggingPeriodInMinutes > 0;
                    if (enableLogging)
                    {
                        fullLoggingEndDate = DateTime.UtcNow.AddMinutes(request.LoggingPeriodInMinutes);
                    }

                    LoggingTools.SetLMServerLoggingLevel(analyzer.CustomerName, request.ServerId, enableLogging, true, fullLoggingEndDate, delayedTaskSource, out serverLoggerNeeded);

                    // A revert task is scheduled only when logging was enabled, and it calls the
                    // same method with enable set to false once the period has passed.
                    if (request.LoggingPeriodInMinutes > 0)
                    {
                        TaskTools.RunDelayedTask(_ =>
                        {
                            LoggingTools.SetLMServerLoggingLevel(analyzer.CustomerName, request.ServerId, false, true, null, delayedTaskSource, out serverLoggerNeeded);
                        },
                        // Here we use milliseconds because RunDelayedTask accepts delay in ms, not minutes
                        TimeSpan.FromMilliseconds(request.LoggingPeriodInMinutes * 1000 * 60),
                        delayedTaskSource.Token);
                    }
                }
                else
                {
                    switch (request.ServerId)
                    {
                        // For the LDAP row no due date is passed.
                        case -99: // LDAP logs
                            LoggingTools.SetLDAPLoggingLevel(analyzer.CustomerName, null, delayedTaskSource);
                            break;

                        case -1: // all Log
                            {
                                // The current settings decide how the general row is cleared: if
                                // general logging is on it is switched off directly; otherwise
                                // each per-server row listed in the settings is reset.
                                var getFullLoggingSettingsResponse = ProcessGetFullLoggingSettings(analyzer);
                                if (getFullLoggingSettingsResponse.IsGeneralFullLoggingOn)
                                {
                                    // Unlike the call in ProcessSetFullLogging, this one passes an
                                    // extra true argument.
                                    LoggingTools.SetLoggingLevel(analyzer.CustomerName, false, null, delayedTaskSource, true);
                                }
                                else
                                {
                                    ResetAllLicenseServerLogs(analyzer.CustomerName, getFullLoggingSettingsResponse, delayedTaskSource);
                                }
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to process Set LM Server Full Logging request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process Set LM Server Full Logging request").Error;
            }

            return result;
        }

        /// <summary>
        /// Reuses SetFullLoggingRequest for LDAP logging: a positive period sets a due date that
        /// many minutes ahead, and a period of 0 or less passes a null due date.
        /// </summary>
        internal static BaseResponse ProcessSetLDAPLoggingLevel(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetRequest<SetFullLoggingRequest>();

                var delayedTaskSource = new CancellationTokenSource();

                DateTime? dueDate = null;
                if (request.LoggingPeriodInMinutes > 0)
                {
                    dueDate = DateTime.UtcNow.AddMinutes(request.LoggingPeriodInMinutes);

                    // The revert task is scheduled before the level is set, and its call passes no
                    // token source. It is still bound to this source's token, so cancelling the
                    // source cancels the revert.
                    TaskTools.RunDelayedTask(_ =>
                        {
                            LoggingTools.SetLDAPLoggingLevel(analyzer.CustomerName, null, null);
                        },
                        // Here we use milliseconds because RunDelayedTask accepts delay in ms, not minutes
                        TimeSpan.FromMilliseconds(request.LoggingPeriodInMinutes * 1000 * 60),
                        delayedTaskSource.Token);
                }

                LoggingTools.SetLDAPLoggingLevel(analyzer.CustomerName, dueDate, delayedTaskSource);
            }
            catch (Exception e)
            {
                _logger.Error("Failed to process set LDAP logging level request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process set LDAP logging level request").Error;
            }

            return result;
        }

        /// <summary>
        /// Passes each listed row, including the -1 or -99 rows when present, to
        /// SetLMServerLoggingLevel with enable false and no end date. A null list leaves everything
        /// unchanged.
        /// </summary>
        private static void ResetAllLicenseServerLogs(string customerName, FullLoggingSettingsResponse getFullLoggingSettingsResponse,
            CancellationTokenSource delayedTaskSource)
        {
            if (getFullLoggingSettingsResponse.LMServersFullLoggingDueDates != null)
            {
                foreach (ServerFullLoggingDueDate lmServer in getFullLoggingSettingsResponse.LMServersFullLoggingDueDates)
                {
                    ServerLoggerNeeded serverLoggerNeeded;
                    LoggingTools.SetLMServerLoggingLevel(customerName,
                        lmServer.ServerId,
                        false,
                        true,
                        null,
                        delayedTaskSource,
                        out serverLoggerNeeded
                        );
                }
            }
        }

        internal static BaseResponse ProcessResetLicenseFileCalculationTime(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetRequest<RecalculateLicenseFileRequest>();
                // One timestamp is used for both the repository update and the in-memory handler,
                // so the stored time and the live time match.
                var licenseValidationTime = DateTime.UtcNow;

                var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);
                licenseServerRepository.UpdateLicenseValidationDate(request.ServerId, licenseValidationTime);

                var lmhandler = CustomerMapper.Map[analyzer.CustomerName].LmsSupervisor.GetLMHandlerByLicenseServerID(request.ServerId);
                // If no handler is loaded for this server ID, only the stored validation date
                // changes.
                if (lmhandler != null)
                {
                    lmhandler.SetLicenseValidationTime(licenseValidationTime);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to process Reset License File Calculation Time request", e);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process Reset License File Calculation Time request").Error;
            }
            return result;
        }

        internal static BaseResponse ClearCleanupProcesses(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();
            try
            {
                var request = analyzer.GetRequest<ClearCleanupProcessesRequest>();

                var serverSetupRepository = new DataCleanupRepository(analyzer.CustomerName);
                // The request's process IDs are passed through unchanged; the repository decides
                // what clearing them means.
                serverSetupRepository.ClearProcesses(request.ProcessesIDs);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process Clear Cleanup Processes request", ex);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process  Clear Cleanup Processes request").Error;
            }

            return result;
        }


        internal static BaseResponse ProcessUpdateCheckoutPolicy(SoapAnalyzer analyzer)
        {
            var result = new BaseResponse();

            try
            {
                var request = analyzer.GetRequest<UpdateCheckoutPolicyRequest>();

                var licenseRepository = new LicenseRepository(analyzer.CustomerName);
                // The whole request object is handed to the repository, which reads the policy
                // fields from it.
                licenseRepository.UpdateCheckoutPolicy(request);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process UpdateCheckoutPolicy request", ex);
                result.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to process Update Checkout Policy request").Error;
            }

            return result;
        }

        internal static TrustedAuthenticationConfigurationResponse GetTrustedAuthenticationConfiguration(SoapAnalyzer analyzer)
        {
            // This check sits outside the try block, so a null analyzer throws to the caller
            // instead of becoming an error response.
            if (analyzer == null)
            {
                throw new ArgumentNullException("analyzer");
            }

            var response = new TrustedAuthenticationConfigurationResponse();

            try
            {
                var config = CustomerMapper.Map[analyzer.CustomerName].Config;

                response.Config = new TrustedAuthenticationConfiguration()
                {
                    UseTrustedAuthentication = config.GetBool("use_trusted_authentication", false),
                    TrustedDomains = config.GetTrustedDomains().ToList(),
                    IsTrustedAuthenticationSupported = analyzer.Authentication.IsClientSupportTrustedAuthentication
                };
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process GetTrustedAuthenticationConfiguration request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to get Trusted Authentication Configuration").Error;
            }

            return response;
        }

        internal static BaseResponse UpdateTrustedAuthenticationConfiguration(SoapAnalyzer analyzer)
        {
            var response = new BaseResponse();

            try
            {
                var request = analyzer.GetRequest<TrustedAuthenticationConfigurationRequest>();

                // A request without Config changes nothing and is answered as a success.
                if (request.Config != null)
                {
                    var config = CustomerMapper.Map[analyzer.CustomerName].Config;

                    string key = "use_trusted_authentication";
                    string savedValue = config.Get(key);
                    // The bool is stored through ToString, so the saved text is "True" or "False";
                    // a key is written only when its text differs from the stored value.
                    string newValue = request.Config.UseTrustedAuthentication.ToString();
                    if (savedValue != newValue)
                    {
                        config.SetValue(key, newValue);
                    }

                    key = "trusted_domains";
                    savedValue = config.Get(key);
                    // Domains are stored as one string joined with ";", for example ["a.com",
                    // "b.com"] becomes "a.com;b.com"; a null list becomes null and is compared and
                    // written as such.
                    newValue = request.Config.TrustedDomains != null ? string.Join(";", request.Config.TrustedDomains) : null;
                    if (savedValue != newValue)
                    {
                        config.SetValue(key, newValue);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to process UpdateTrustedAuthenticationConfiguration request", ex);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.TECHNICAL_ERROR, "Failed to update Trusted Authentication Configuration").Error;
            }

            return response;
        }


        /// <summary>
        /// Returns only the descriptions of the system alerts. There is no try block here, so
        /// repository exceptions reach the caller, and a null collection yields null Messages
        /// rather than an empty list.
        /// </summary>
        internal static SystemMessagesResponse ProcessGetSystemMessages(SoapAnalyzer analyzer)
        {
            SystemMessagesResponse result = new SystemMessagesResponse();

            var consoleAlertRepository = new ConsoleAlertRepository(analyzer.CustomerName);
            var collection = consoleAlertRepository.GetSystemAlerts();

            result.Messages = collection == null ? null : collection.Select(a => a.Description).ToList();
            return result;
        }

        /// <summary>
        /// Returns the license file contents straight from the customer's licensing instance, with
        /// no null check and no error handling.
        /// </summary>
        internal static BravaTiaLicenseFileResponse GetBravaTiaLicenseFile(SoapAnalyzer analyzer)
        {
            return new BravaTiaLicenseFileResponse()
            {
               LicenseFilesContent = BravaTiaLicensingManager.Instance(analyzer.CustomerName).GetLicenseFiles()
            };
        }

        /// <summary>
        /// Both upgrade and downgrade go through one shared helper; the flag is true for upgrade.
        /// </summary>
        internal static BaseResponse UpgradeLicenseFile(SoapAnalyzer analyzer, WebHeaderCollection webHeaderCollection)
        {
            return UpgradeDowngradeLicenseFile(analyzer, webHeaderCollection, true);
        }

        /// <summary>
        /// Same helper as UpgradeLicenseFile, with the flag false for downgrade.
        /// </summary>
        internal static BaseResponse DowngradeLicenseFile(SoapAnalyzer analyzer, WebHeaderCollection webHeaderCollection)
        {
            return UpgradeDowngradeLicenseFile(analyzer, webHeaderCollection, false);
        }

        #endregion Internal Methods
    }
}
