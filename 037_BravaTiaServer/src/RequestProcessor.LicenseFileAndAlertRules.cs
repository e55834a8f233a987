/*
 * Handles per-customer SOAP requests for three areas: swapping the license file through the online
 * license generator, managing agent procedure templates, and managing live-monitoring alert rules.
 * Every handler takes its customer from analyzer.CustomerName and reports problems by setting an
 * Error on the returned response. A license swap runs in a fixed order: check the current type,
 * check that the generator is reachable, send the request, download the new file, rename the old
 * files to .bak, reload licensing, and then notify. The agent procedure methods turn '1'/'0' char
 * flags into bools and drop AgentScript steps when custom commands are not licensed. Each
 * alert-rule handler turns exceptions into an InternalError response.
 */
using FluentNHibernate.Conventions.Helpers;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NHibernate;
using OnlineLicenseGeneratorConsumer;
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.LicGenApi;
using OnlineLicenseGeneratorConsumer.RequestController;
using OnlineLicenseGeneratorConsumer.RequestDataContexts;
using OnlineLicenseGeneratorConsumer.ResponseDataContexts;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using AlertRule = BravaTia.Server.DAL.Domain.AlertRule;
using AlertRuleCondition = BravaTia.Server.DAL.Domain.AlertRuleCondition;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region Up\Downgrade License File
        /// <summary>
        /// isUpgrade picks the direction. An upgrade goes from BravaTia_Tracker_3_0_17_and_Below to
        /// BravaTia_Tracker_Trial, and a downgrade goes from BravaTia_Tracker_Trial to
        /// Not_Licensed. Each failure returns early with FailedToUpgradeDowgradeFile or
        /// FreeLicenseAlreadyRedeemed in response.Error. Any exception thrown inside the try gets
        /// the same generic failure error.
        /// </summary>
        internal static BaseResponse UpgradeDowngradeLicenseFile(SoapAnalyzer analyzer, WebHeaderCollection webHeaderCollection, bool isUpgrade)
        {
            BaseResponse response = new BaseResponse();

            // These three values start out as the upgrade case. The block below replaces all three
            // when isUpgrade is false, and later messages and log lines build their text from
            // them.
            var responseText = "Upgrade";
            string upgradeDowngrageFromLicenseType = BravaTiaLicenseTypes.BravaTia_Tracker_3_0_17_and_Below.ToString();
            string upgradeDowngrageToLicenseType = BravaTiaLicenseTypes.BravaTia_Tracker_Trial.ToString();

            if (isUpgrade == false)
            {
                responseText = "Downgrade";
                upgradeDowngrageFromLicenseType = BravaTiaLicenseTypes.BravaTia_Tracker_Trial.ToString();
                upgradeDowngrageToLicenseType = BravaTiaLicenseTypes.Not_Licensed.ToString();
            }

            try
            {

                BravaTiaLicensingManager licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);

                // Compares enum names as strings, so the current license must be exactly the
                // "from" type. For example, a downgrade requested while on BravaTia_Tracker_Live
                // is refused with "Downgrade is available only from BravaTia_Tracker_Trial
                // version".
                if (licensingManager.BravaTiaLicenseType.ToString() != upgradeDowngrageFromLicenseType)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FailedToUpgradeDowgradeFile, responseText + " is available only from " + upgradeDowngrageFromLicenseType + " version").Error;
                    return response;
                }

                LicGenApiUrlBuilder licGenApiUrlBuilderArgs = new LicGenApiUrlBuilder();
                RequestExecutor requestExecutor = new RequestExecutor();

                LicenseConsumer licGenConsumer = new LicenseConsumer(licGenApiUrlBuilderArgs, requestExecutor);

                // Checks that the generator is reachable before the analytics data and upload
                // arguments are built, so an offline generator fails fast with its own message.
                if (licGenConsumer.IsLicenseGeneratorOnline() == false)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FailedToUpgradeDowgradeFile, "OnlineLicenseGenerator is not available").Error;
                    return response;
                }

                var categoryType = OnlineLicenseGeneratorConsumer.DataParameters.CategoryTypeEnum.Server_Events;
                var actionValue = true;
                // Builds the analytics label. For an upgrade it is "Upgrade
                // BravaTia_Tracker_3_0_17_and_Below to BravaTia_Tracker_Trial". A target of
                // BravaTia_Tracker_Live would be shortened to "Live".
                string actionLabel = responseText + " " + upgradeDowngrageFromLicenseType + " to " + (upgradeDowngrageToLicenseType == BravaTiaLicenseTypes.BravaTia_Tracker_Live.ToString() ? "Live" : upgradeDowngrageToLicenseType);
                var actionType = OnlineLicenseGeneratorConsumer.DataParameters.ActionTypeEnum.Click;

                // The caller's User-Agent and Accept-Language headers are passed on into the
                // analytics info. Either one is null when the header is absent.
                string userAgent = webHeaderCollection[HttpRequestHeader.UserAgent];
                string acceptLanguage = webHeaderCollection[HttpRequestHeader.AcceptLanguage];

                OnlineLicenseGeneratorConsumer.DataParameters.GoogleAnalyticsInfo googleAnalyticsArgs = new OnlineLicenseGeneratorConsumer.DataParameters.GoogleAnalyticsInfo(categoryType, actionValue, actionLabel, actionType, userAgent, acceptLanguage);

                // Only the first name returned by GetLicenseFilesNames is uploaded. If there are
                // no license files, First throws, and the catch reports a generic failure.
                UploadLicenseFileInfo licenseFileArgs = new UploadLicenseFileInfo(new FileInfo(licensingManager.GetLicenseFilesNames().First()));

                string errorMessageOfRequest;
                LicenseLicGenResponseDataContext response_LicenseLicGenResponseDataContext;
                if (isUpgrade)
                {
                    UpgradeLicenseRequestDataContext upgradeRequest = new UpgradeLicenseRequestDataContext(licenseFileArgs, googleAnalyticsArgs);
                    response_LicenseLicGenResponseDataContext = licGenConsumer.SendUpgradeLicenseRequest(upgradeRequest, out errorMessageOfRequest);
                }
                else
                {
                    DowngradeLicenseRequestDataContext downgradeRequest = new DowngradeLicenseRequestDataContext(licenseFileArgs, googleAnalyticsArgs);
                    response_LicenseLicGenResponseDataContext = licGenConsumer.SendDowngradeLicenseRequest(downgradeRequest, out errorMessageOfRequest);
                }

                // Failure is detected by a non-empty error message from the send call, not by a
                // null response object.
                if (!string.IsNullOrEmpty(errorMessageOfRequest))
                {
                    // When the generator gave no Errors object, the message is wrapped in a
                    // one-entry JObject under "error", so both branches below can read the values
                    // the same way.
                    JObject Errors = response_LicenseLicGenResponseDataContext?.Errors ?? new JObject { { "error", errorMessageOfRequest } };

                    // The error gets its own code when any error value's text equals
                    // LICGEN_ERROR_FREE_LICENSE_ALREADY_REDEEMED. Every other error maps to the
                    // generic failure and logs the first value.
                    if (Errors.Values().Any((jstoken) => jstoken.ToString() == LICGEN_ERROR_FREE_LICENSE_ALREADY_REDEEMED))
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FreeLicenseAlreadyRedeemed, "Free license already redeemed").Error;
                        _logger.Error($"Failed to {responseText} License File, Reason: Free license already redeemed");
                    }
                    else
                    {
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FailedToUpgradeDowgradeFile, "Failed to " + responseText + " License File").Error;
                        _logger.Error($"Failed to {responseText} License File, Reason: {Errors.Values().First()}");
                    }

                    return response;
                }

                // The new file is downloaded from the DownloadPath given in the generator's
                // response into the same directory that holds the current license files. Building
                // the Uri throws on a malformed path, and the catch below handles that.
                DirectoryInfo licenseServerDirectory = new DirectoryInfo(licensingManager.GetLicenseFilesDirectory());
                DownloadLicenseFileRequestDataContext downloadLicenseFile = new DownloadLicenseFileRequestDataContext(new OnlineLicenseGeneratorConsumer.DataParameters.DownloadLicenseFileInfo(new Uri(response_LicenseLicGenResponseDataContext.DownloadPath), licenseServerDirectory));
                FileInfo licFile = licGenConsumer.DownloadLicenseFile(downloadLicenseFile, out errorMessageOfRequest);
                // A null FileInfo means the download failed. Nothing has been renamed yet, so the
                // existing license files stay as they were.
                if (licFile == null)
                {
                    response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FailedToUpgradeDowgradeFile, "Failed to download the license file").Error;
                    _logger.Error($"Failed to download the license file, Reason: {errorMessageOfRequest}");
                    return response;
                }

                // Must run after the download, because it needs the new file's name to exclude it.
                // Must run before the reload, so that when licensing is reloaded the new file is
                // the only .lic file left in the directory.
                MoveCurrentLicenseFilesToBak(licensingManager.GetLicenseFilesDirectory(), licFile.FullName);

                licensingManager.ReloadLicenseFilesAndCheckLicensing();

                // responseText.ToLower() + "d" gives "upgraded" or "downgraded".
                _logger.Info($"The BravaTia license file has been {responseText.ToLower()}d from {upgradeDowngrageFromLicenseType} to {upgradeDowngrageToLicenseType}.");

                // On a downgrade, the rules that need a license are disabled and the customer's
                // alerts handler is stopped before the downgrade notification goes out. The ?.
                // skips both calls when the customer has no handler.
                if (!isUpgrade)
                {
                    CustomerMapper.Map[analyzer.CustomerName].AlertsHandler?.DisableNotLicensedRules();

                    CustomerMapper.Map[analyzer.CustomerName].AlertsHandler?.Stop();

                    _logger.Info("LiveMonitoring - Alerts Rules are disabled and AlertsHandler stopped.");

                    licensingManager.NotifyDowngradeTrialToLiveMonitoring();
                }
                else
                {
                    licensingManager.NotifyUpgradeLightToTrial();
                }
            }
            catch (Exception e)
            {
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.FailedToUpgradeDowgradeFile, "Failed to " + responseText + " License File").Error;
                _logger.Error("Failed to " + responseText + " License File", e);
            }

            return response;
        }

        /// <summary>
        /// Renames every .lic file in the directory to .bak, except the one whose file name matches
        /// excludeFileName when both are lower-cased. When the .bak name is taken, it appends a
        /// counter after the extension. For example, if a.bak and a.bak(2) already exist, a.lic
        /// becomes a.bak(3).
        /// </summary>
        private static void MoveCurrentLicenseFilesToBak(string installLicenseFilePath, string excludeFileName)
        {
            string[] filesNames = Directory.GetFiles(installLicenseFilePath, "*.lic").Where(file => Path.GetFileName(file).ToLower() != Path.GetFileName(excludeFileName).ToLower()).ToArray();

            foreach (var filePath in filesNames)
            {
                var bakFilePath = Path.ChangeExtension(filePath, ".bak");

                if (File.Exists(bakFilePath))
                {
                    Boolean fileExist = true;
                    // Starts at 2 because the unnumbered .bak counts as the first backup.
                    Int16 numOfEqualResult = 2;
                    do
                    {
                        var bakFilePathNumbered = bakFilePath + "(" + Convert.ToString(numOfEqualResult) + ")";

                        if (!File.Exists(bakFilePathNumbered))
                        {
                            fileExist = false;
                            File.Move(filePath, bakFilePathNumbered);
                        }

                        // The counter goes up even after the move. The loop ends because fileExist
                        // was cleared, not because of the counter.
                        numOfEqualResult += 1;

                    } while (fileExist == true);
                }
                else
                {
                    File.Move(filePath, bakFilePath);
                }
            }
        }

        #endregion

        #region AgentProcedure

        /// <summary>
        /// Maps every stored template and its steps into contract objects. AgentScript steps are
        /// left out when custom commands are unlicensed, with one info log per skipped step. Their
        /// template is still returned with the remaining steps. The licensing instance is looked up
        /// again for each step.
        /// </summary>
        public static AgentProcedureTmplResponse AgentProcedureTmplGetList(SoapAnalyzer analyzer)
        {
            AgentProcedureTmplResponse response = new AgentProcedureTmplResponse();
            AgentProcedureTemplateRepository templRepository = new AgentProcedureTemplateRepository(analyzer.CustomerName);
            IList<AgentProcedureTemplate> templates = templRepository.GetAll();
            response.Templates = new List<AgentProcedureTmpl>();

            foreach (AgentProcedureTemplate templ in templates)
            {
                AgentProcedureTmpl newTempl = new AgentProcedureTmpl();
                // Only the char '1' counts as enabled. Any other char maps to false.
                newTempl.Enabled = templ.Enabled == '1';
                newTempl.ID = templ.ID;
                newTempl.Name = templ.Name;
                newTempl.Steps = new List<AgentProcStep>();

                foreach (AgentStep step in templ.Steps)
                {
                    if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsCustomCommandsLicensed && step.Kind == AgentStepKind.AgentScript)
                    {
                        _logger.Info(ERROR_AGENT_SCRIPTS_NOT_LICENSED);
                        continue;
                    }

                    AgentProcStep newStep = new AgentProcStep();
                    newStep.Active = step.Active == '1';
                    newStep.ID = step.ID;
                    newStep.Kind = step.Kind;
                    newStep.Ordinal = step.Ordinal;
                    newStep.Prereq = step.Prereq;
                    newStep.ScriptInfo = step.ScriptInfo;
                    newStep.RunScriptAt = step.RunScriptAt;

                    newTempl.Steps.Add(newStep);
                }

                response.Templates.Add(newTempl);
            }

            return response;
        }

        /// <summary>
        /// A null Template returns an empty response with no error. A name that already exists
        /// returns ERROR_AGENT_PROCEDURE_EXISTS. A null or empty step list returns
        /// ERROR_AGENT_PROCEDURE_NO_STEPS and saves nothing. The new template starts with no linked
        /// processes.
        /// </summary>
        public static BaseResponse AgentProcedureTmplCreate(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();
            AgentProcedureTmplRequest request = analyzer.GetRequest<AgentProcedureTmplRequest>();

            AgentProcedureTmpl template = request.Template;
            if (template != null)
            {
                AgentProcedureTemplateRepository repo = new AgentProcedureTemplateRepository(analyzer.CustomerName);

                if (!repo.TemplateNameExists(template.Name))
                {
                    //create new AgentProcedureTemplate
                    AgentProcedureTemplate newTemplate = new AgentProcedureTemplate();
                    newTemplate.Enabled = template.Enabled ? '1' : '0';
                    newTemplate.Name = template.Name;
                    newTemplate.Processes = new List<MonitoredProcess>();
                    newTemplate.Steps = new List<AgentStep>();

                    if (!template.Steps.IsNullOrEmpty())
                    {
                        //add procedure steps. 
                        foreach (AgentProcStep stp in template.Steps)
                        {
                            // An unlicensed AgentScript step is skipped rather than rejecting the
                            // whole request. The error is set, but the template is still saved
                            // below with the other steps, so a response can carry an error even
                            // though the add succeeded.
                            if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsCustomCommandsLicensed && stp.Kind == AgentStepKind.AgentScript)
                            {
                                string error = ERROR_AGENT_SCRIPTS_NOT_LICENSED;
                                _logger.Error(error);
                                // Each skipped step overwrites the same error, so only one message
                                // comes back however many steps were dropped.
                                response.Error = new Error() { Message = error };
                                continue;
                            }

                            AgentStep step = new AgentStep();
                            step.Active = stp.Active ? '1' : '0';
                            step.Kind = stp.Kind;
                            step.Ordinal = stp.Ordinal;
                            step.Prereq = stp.Prereq;
                            step.ScriptInfo = stp.ScriptInfo;
                            step.RunScriptAt = stp.RunScriptAt;
                            newTemplate.Steps.Add(step);
                        }
                        //add the template to the DB
                        repo.Add(newTemplate);

                    }
                    else
                    {
                        response.Error = new Error() { Message = ERROR_AGENT_PROCEDURE_NO_STEPS };
                    }
                }
                else
                {
                    //Error of that name already exists
                    response.Error = new Error() { Message = ERROR_AGENT_PROCEDURE_EXISTS };
                }
            }

            return response;
        }

        /// <summary>
        /// Deletes inside an explicit session and transaction for the customer. A template still
        /// linked to any monitored process is kept, and the response carries the
        /// AgentProcedureIsNotEmpty code.
        /// </summary>
        public static BaseResponse AgentProcedureTmplDelete(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();
            AgentProcedureTmplRequest request = analyzer.GetRequest<AgentProcedureTmplRequest>();

            AgentProcedureTmpl template = request.Template;
            if (template != null)
            {
                using (ISession sess = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (ITransaction tran = sess.BeginTransaction())
                    {
                        AgentProcedureTemplateRepository repo = new AgentProcedureTemplateRepository(analyzer.CustomerName);
                        AgentProcedureTemplate templ = sess.Get<AgentProcedureTemplate>(template.ID);

                        if (templ.Processes != null && templ.Processes.Count > 0)
                        {
                            response.Error = new Error() { Code = (int)Shared.Enums.MessageErrorCodes.AgentProcedureIsNotEmpty, Message = "Agent procedure is connected to process and can not be deleted" };
                        }
                        else
                        {
                            // The session is passed to the repository so the removal takes part in
                            // this transaction.
                            repo.Remove(templ, sess);
                        }

                        // Commits only when the session reports pending changes. Otherwise the
                        // transaction is disposed uncommitted, which NHibernate rolls back. In the
                        // refusal case nothing was changed.
                        if (sess.IsDirty())
                        {
                            tran.Commit();
                        }
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Loads the stored template by ID and applies the request to it. A new name is checked for
        /// clashes, an empty step list is rejected, and steps are merged by ID. Stored steps whose
        /// IDs are absent from the request are removed, and the template is saved only when neither
        /// early return fires.
        /// </summary>
        public static BaseResponse AgentProcedureTmplUpdate(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();
            AgentProcedureTmplRequest request = analyzer.GetRequest<AgentProcedureTmplRequest>();

            AgentProcedureTmpl template = request.Template;
            if (template != null)
            {
                AgentProcedureTemplateRepository repo = new AgentProcedureTemplateRepository(analyzer.CustomerName);
                AgentProcedureTemplate templ = repo.GetById(template.ID);

                templ.Enabled = template.Enabled ? '1' : '0';
                templ.ID = template.ID;

                // The clash check is skipped when the name changes only in letter case. For
                // example, renaming "Backup" to "BACKUP" never queries TemplateNameExists.
                if (!templ.Name.Equals(template.Name, StringComparison.OrdinalIgnoreCase) && repo.TemplateNameExists(template.Name))
                {
                    response.Error = new Error() { Message = ERROR_AGENT_PROCEDURE_EXISTS };
                    return response;
                }

                templ.Name = template.Name;

                if (template.Steps.IsNullOrEmpty())
                {
                    response.Error = new Error() { Message = ERROR_AGENT_PROCEDURE_NO_STEPS };
                    return response;
                }

                if (templ.Steps == null)
                {
                    templ.Steps = new List<AgentStep>();
                }

                // add the new/updated steps
                foreach (var stp in template.Steps)
                {
                    if (!BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsCustomCommandsLicensed && stp.Kind == AgentStepKind.AgentScript)
                    {
                        string error = ERROR_AGENT_SCRIPTS_NOT_LICENSED;
                        _logger.Error(error);
                        response.Error = new Error() { Message = error };
                        continue;
                    }

                    AgentStep step = null;
                    // A positive ID marks a step that is already stored. First throws if that ID
                    // is not among the template's steps.
                    if (stp.ID > 0)
                    {
                        // existing step
                        step = templ.Steps.First(s => s.ID == stp.ID);
                    }
                    else
                    {
                        //new step
                        step = new AgentStep();
                        // A new step is placed at the list position equal to its Ordinal, and
                        // Ordinal is also copied onto the step just below.
                        templ.Steps.Insert(stp.Ordinal, step);
                    }

                    step.Active = stp.Active ? '1' : '0';
                    step.Kind = stp.Kind;
                    step.Ordinal = stp.Ordinal;
                    step.Prereq = stp.Prereq;
                    step.ScriptInfo = stp.ScriptInfo;
                    step.RunScriptAt = stp.RunScriptAt;
                }

                // removing steps that include in db but not in request
                for (var idx = templ.Steps.Count - 1; idx >= 0; idx--)
                {
                    if (template.Steps.Find(s => s.ID == templ.Steps[idx].ID) == null)
                    {
                        templ.Steps.RemoveAt(idx);
                    }
                }

                //update the template
                repo.Update(templ);
            }

            return response;
        }

        /// <summary>
        /// Returns each process returned by GetAll(false, false, true) as a pair: the ID as a
        /// string key and ProcName as the value.
        /// </summary>
        public static MonitoredProcessesResponse MonitoredProcessGetNames(SoapAnalyzer analyzer)
        {
            MonitoredProcessesResponse response = new MonitoredProcessesResponse();
            response.Processes = new List<KeyValueStringPair>();

            MonitoredProcessRepository procRepo = new MonitoredProcessRepository(analyzer.CustomerName);

            foreach (MonitoredProcess p in procRepo.GetAll(false, false, true))
            {
                response.Processes.Add(new KeyValueStringPair() { Key = p.ID.ToString(), Value = p.ProcName });
            }

            return response;
        }
        #endregion

        #region Live Monitoring : Alert Rules
        /// <summary>
        /// A null request returns an empty response with no error. Otherwise the whole response is
        /// replaced by the one SoapBuilder builds from GetRules(true).
        /// </summary>
        internal static AlertsRulesResponse ProcessGetAlertsRules(SoapAnalyzer analyzer)
        {
            AlertsRulesResponse response = new AlertsRulesResponse();

            try
            {
                var request = analyzer.GetAlertsRulesRequest();
                if (request != null)
                {
                    var alertRuleRepository = new AlertRuleRepository(analyzer.CustomerName);
                    response = SoapBuilder.BuildAlertsRulesResponse(alertRuleRepository.GetRules(true));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to Get Alerts Rules", e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to Get Alerts Rules").Error;
            }

            return response;
        }

        /// <summary>
        /// Needs a non-whitespace name that DoesSameNameExist does not report as taken for this
        /// rule's ID. The response is built from the value that Add returns.
        /// </summary>
        internal static AlertRuleResponse ProcessAddAlertRule(SoapAnalyzer analyzer)
        {
            AlertRuleResponse response = new AlertRuleResponse();

            try
            {
                var request = analyzer.GetAlertRuleRequest();
                if (request != null && request.Rule != null)
                {
                    if (!string.IsNullOrWhiteSpace(request.Rule.Name))
                    {
                        var alertRuleRepository = new AlertRuleRepository(analyzer.CustomerName);

                        if (alertRuleRepository.DoesSameNameExist(request.Rule.Name, request.Rule.ID))
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "The Name '" + request.Rule.Name + "' already exists. Please choose other name and save again.").Error;

                            return response;
                        }

                        AlertRule alertRule = new AlertRule();
                        request.Rule.CopyTo(alertRule);
                        // Set after CopyTo, so whatever timestamp the request carried is replaced
                        // by the current UTC time.
                        alertRule.LastUpdateTime = DateTime.UtcNow;
                        response = SoapBuilder.BuildAlertRuleResponse(alertRuleRepository.Add(alertRule));
                    }
                    else
                    {
                        _logger.Error("Failed to add Alert Rule: Name cannot be empty");
                        response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to add Alert Rule: Name cannot be empty").Error;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to add Alert Rule", e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to Add Alert Rule").Error;
            }

            return response;
        }

        /// <summary>
        /// With the Alerts feature unlicensed, this branch only checks the stored conditions and
        /// never writes the rule. It returns an error when any condition is not of type
        /// NotConnectedLicenseManagers. When the feature is licensed, it does the same name checks
        /// as add and then saves the rule.
        /// </summary>
        internal static BaseResponse ProcessUpdateAlertRule(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                var request = analyzer.GetAlertRuleRequest();
                if (request?.Rule != null)
                {
                    var alertRuleRepository = new AlertRuleRepository(analyzer.CustomerName);

                    if (BravaTiaLicensingManager.Instance(analyzer.CustomerName).IsAlertsLicensed == false)
                    {
                        IList<AlertRuleCondition> conditions = alertRuleRepository.GetRuleConditions(request.Rule.ID);

                        if (conditions != null)
                        {
                            // For example, conditions [NotConnectedLicenseManagers, other type]
                            // give true and an error. An empty list gives false and an empty
                            // response.
                            var isRuleARelatedForAlerts = conditions.Any((condition) => condition.Type != AlertRuleConditionType.NotConnectedLicenseManagers);

                            if (isRuleARelatedForAlerts)
                            {
                                var message = "The rule can’t be enabled because it includes conditions that require Alerts feature licensing, please contact BravaTia Sales in order to get the proper license.";
                                _logger.Warn(message);
                                // Here the whole response is replaced by the builder's result,
                                // whereas other paths copy only its Error.
                                response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, message);
                            }
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(request.Rule.Name))
                    {
                        if (alertRuleRepository.DoesSameNameExist(request.Rule.Name, request.Rule.ID))
                        {
                            response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "The Name '" + request.Rule.Name + "' already exists. Please choose other name and save again.").Error;
                            return response;
                        }

                        // The update is given a new entity filled from the request rather than one
                        // loaded from storage, so every field comes from the request except
                        // LastUpdateTime, which is set to the current UTC time.
                        var alertRuleRepo = new AlertRuleRepository(analyzer.CustomerName);
                        AlertRule alertRule = new AlertRule();
                        request.Rule.CopyTo(alertRule);
                        alertRule.LastUpdateTime = DateTime.UtcNow;
                        alertRuleRepo.Update(alertRule);
                    }
                    else
                    {
                        _logger.Error($"Failed to update Alert Rule: Name cannot be empty");
                        response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to update Alert Rule: Name cannot be empty");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to update Alert Rule", e);
                response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to update Alert Rule");
            }

            return response;
        }

        /// <summary>
        /// Builds an entity from the request's rule and passes it to Remove. Nothing here checks
        /// whether the rule exists first. A null request or rule returns an empty response.
        /// </summary>
        internal static BaseResponse ProcessDeleteAlertRule(SoapAnalyzer analyzer)
        {
            BaseResponse response = new BaseResponse();

            try
            {
                var request = analyzer.GetAlertRuleRequest();
                if (request != null && request.Rule != null)
                {
                    var alertRuleRepo = new AlertRuleRepository(analyzer.CustomerName);
                    AlertRule alertRule = new AlertRule();
                    request.Rule.CopyTo(alertRule);
                    alertRuleRepo.Remove(alertRule);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Failed to delete Alert Rule", e);
                response = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to delete Alert Rule");
            }

            return response;
        }

        /// <summary>
        /// Each condition's PrepareForResponse runs before the response is built, so the builder
        /// receives prepared conditions. Conditions and destinations are both read by the request's
        /// RuleID. A null request returns an empty response with no error.
        /// </summary>
        internal static AlertRuleComponentsResponse ProcessGetAlertRuleComponents(SoapAnalyzer analyzer)
        {
            AlertRuleComponentsResponse response = new AlertRuleComponentsResponse();

            try
            {
                var request = analyzer.GetAlertRuleComponentsRequest();
                if (request != null)
                {
                    var alertRuleRepo = new AlertRuleRepository(analyzer.CustomerName);
                    var conditions = alertRuleRepo.GetRuleConditions(request.RuleID);

                    foreach (var condition in conditions)
                    {
                        condition.PrepareForResponse();
                    }

                    var destinations = alertRuleRepo.GetRuleDestinations(request.RuleID);
                    // The builder also receives RuleID and the customer name along with the
                    // conditions and destinations.
                    response = SoapBuilder.BuildAlertRuleComponentsResponse(conditions, destinations, request.RuleID, analyzer.CustomerName);
                }
            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get alert rule's components", e);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.InternalError, "Failed to get alert rule's components").Error;
            }

            return response;
        }
        #endregion
    }
}
