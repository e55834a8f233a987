/*
 * Routes incoming broker and port messages to per-host/port handlers, runs one sampling pass over
 * license manager output, and validates each analysis before licenses are recalculated and the
 * database is updated. ReadLM runs the output commands and passes each result to
 * ProcessLicenseOutput. That method works under a lock: it opens a per-request error context,
 * analyzes the output stream, validates and filters the analysis in place, and then closes the
 * context so that collected incidents are reported. In a Triad setup one master port handler is
 * tracked, and only broker output from that master reaches the database. Whether a validation pass
 * had errors is kept for the next pass.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Server.Logic.Broker;
using BravaTia.Server.Logic.Licenses;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.Offline;
using BravaTia.Server.Utils;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.VO.BrokerMessages;
using StringBuilder = System.Text.StringBuilder;
using log4net;

namespace BravaTia.Server.Logic
{
    public partial class LMHandler
    {
        /// <summary>
        /// Only looks up an existing handler and returns null for an unknown host/port; unlike
        /// GetOrAddPortHandler, it never creates one.
        /// </summary>
        private PortHandler GetPortHandler(string host, string port)
        {
            var key = MakeKey(host, port);

            PortHandler handler;
            if (!_portHandlers.TryGetValue(key, out handler))
            {
                handler = null;
            }
            return handler;
        }

        /// <summary>
        /// Both overloads build the same lowercased key, so an int port and a string port match.
        /// For example, host "LicSrv" and port 27000 give "licsrv_27000", which makes host matching
        /// case-insensitive.
        /// </summary>
        private string MakeKey(string host, string port)
        {
            return (host + "_" + port).ToLower();
        }

        private string MakeKey(string host, int port)
        {
            return (host + "_" + port).ToLower();
        }

        /// <summary>
        /// Returns an empty string when no handler could be obtained for the host/port.
        /// </summary>
        internal string ProcessMessage(string host, int port, string message)
        {
            var handler = GetOrAddPortHandler(host, port);
            return handler != null ? handler.ProcessMsg(message) : String.Empty;
        }

        internal string ProcessMessage(string host, string port, string message)
        {
            var handler = GetOrAddPortHandler(host, port);
            return handler != null ? handler.ProcessMsg(message) : String.Empty;
        }


        /// <summary>
        /// The handler is chosen by the sending host and port carried in the broker message.
        /// </summary>
        public string HandlePortMessage(BaseBrokerPortMessage message)
        {
            var handler = GetOrAddPortHandler(message.SendingHost, message.SendingPort);
            return handler != null ? handler.HandlePortMessage(message) : String.Empty;
        }

        /// <summary>
        /// Skipped while the server's status description equals the logs-only marker; otherwise
        /// every registered handler checks whether messages have stopped arriving.
        /// </summary>
        internal void OnNoMessage()
        {
            if (string.IsNullOrWhiteSpace(_configServer.StatusDescription) ||
                !_configServer.StatusDescription.Equals(LOGS_ONLY_STATUS_DESCRIPTION_MSG))
            {
                foreach (var handler in _portHandlers.Values)
                {
                    handler.CheckProcessNoMsg();
                }
            }
        }

        /// <summary>
        /// A single try covers all outputs, so an exception from one output stops the remaining
        /// outputs of this pass. The end of the pass is still logged.
        /// </summary>
        public void ReadLM()
        {
            _lmLogger.InfoFormat("Start ReadLM for License server: {0} remote query", _configServer.Description);           
            try
            {
                if (_configServer.LMHosts == null || _configServer.LMHosts.Count == 0)
                {
                    _lmLogger.Error($"License server: {_configServer.Description} does not have any hosts configured. Server will not be sampled");
                    return;
                }

                foreach (var lmOutput in RunLicenseOutputCommand())
                {
                    ProcessLicenseOutput(lmOutput);
                }
            }
            catch (Exception ex)
            {
                _lmLogger.Error("Error reading license manager", ex);
            }

            _lmLogger.InfoFormat("End ReadLM for License server: {0}", _configServer.Description);
        }

        /// <summary>
        /// The lock serializes calls, so the shared CurrentRequest context, master selection and
        /// the previous-validation flag are never used by two outputs at once. The early SeltaNo
        /// return happens before any request context is opened.
        /// </summary>
        public ILicenseManagerHeader ProcessLicenseOutput(LicenseOutput lmOutput)
        {
            lock (_processLicenseOutputLocker)
            {
                // Output produced in the SeltaNo environment is ignored unless server-side
                // sampling is enabled. It returns an empty header without starting a request.
                if (lmOutput.ExecutionEnvironment == CommandExecutionEnvironment.SeltaNo && _configServer.ServerSideSampling != '1')
                {
                    return new LicenseManagerHeader();
                }

                _lmLogger.DebugFormat("START -------- process license output from {0}@{1}, at bravatia server UTC:{2} of lmOutput.ExecutionTime :{3}",
                    lmOutput.Port, lmOutput.Host, DateTime.UtcNow, lmOutput.ExecutionTime);

                // Must come before analysis and validation, because they add incidents to
                // CurrentRequest.ErrorDataCollector; OnRequestEnd below reports and clears them.
                OnRequestStart(lmOutput);

                // For servers that read a license file, the existing license handler recalculates
                // here when license validity has expired at this execution time.
                if (_configServer.HasLicenseFile == '1' && LicensesCalculationRequired(lmOutput.ExecutionTime))
                {
                    _licenseHandler?.ReCalculateLicenses(isLogsOnlyMode: false);
                }

                ILicenseManagerAnalysis serverAnalysis = null;
                var auditActions = AnalyzeAuditActions(lmOutput);
                // The flag passed to Analyze is true when every analyzed action list is null or
                // empty, which includes the case of no actions at all.
                var analyzedActions = AnalyzeActions(lmOutput);

                if (lmOutput.OutputStream != null && !lmOutput.OutputStream.EndOfStream)
                {
                    // Disposes the output stream once analysis has read it.
                    using (lmOutput.OutputStream)
                    {
                        serverAnalysis = Analyze(lmOutput,
                            analyzedActions.All(x => x.Value == null || x.Value.Count == 0));
                    }
                }
                else
                {
                    _lmLogger.WarnFormat(
                        "lmOutput.OutputStream is null or empty for lmOutput.ExecutionTime :{0}. using Default serverAnalysis ",
                        lmOutput.ExecutionTime);
                    // With no output, the analyzer's pre-analysis state is reset and a default
                    // analysis is used. Default analyses are later excluded from license
                    // recalculation.
                    _lmPlugin.Analyzer.ResetPreAnalyze();
                    serverAnalysis = LicenseManagerAnalysis.Default(lmOutput);
                }

                // Null analyses and analyses flagged IgnoreAnalysis update nothing, but the
                // request is still closed and a header is returned.
                if (serverAnalysis == null || serverAnalysis.IgnoreAnalysis)
                {
                    _lmLogger.DebugFormat(
                        "Analysis is null for lmOutput.ExecutionTime :{0}, will not update database",
                        lmOutput.ExecutionTime);
                }
                else if (lmOutput.ExecutionEnvironment == CommandExecutionEnvironment.Broker &&
                         !IsMaster(lmOutput.Host, lmOutput.Port))
                {
                    // Broker output from a handler that is not the current master is discarded, so
                    // only one Triad member writes data.
                    _lmLogger.DebugFormat(
                        "Analysis is not from Master LM for lmOutput.ExecutionTime :{0}, will not update database. Current Master: {1}",
                        lmOutput.ExecutionTime, MasterPortHandler);
                }
                else
                {
                    // Validation can change the header status and remove features or sessions
                    // before licenses are calculated and the database is written.
                    ValidateServerAnalysis(lmOutput, serverAnalysis);
                 
                    _lmLogger.DebugFormat("License server: {0} is {1} configured to read license file",
                        _configServer.Description, _configServer.HasLicenseFile == '0' ? "not" : "");
                    if (AnalysisValidForLicenseProcessing(serverAnalysis) && LicensesCalculationRequired(lmOutput.ExecutionTime))
                    {
                        LicensesHandler
                            .Create(this, _customerName, serverAnalysis)
                            .ReCalculateLicenses(isLogsOnlyMode: false);
                    }
                    else
                        _lmLogger.DebugFormatEx($"serverAnalysis.IsDeafult (null or empty). Will not calculate licenses for execution time:{lmOutput.ExecutionTime}");

                    // The database write is gated on the customer's monitoring license; without it
                    // the analysis is still returned to the caller.
                    if(BravaTia.Server.Logic.Licensing.BravaTiaLicensingManager.Instance(_customerName).IsLicenseUsageMonitoringLicensed)
                    {
                        UpdateDataBase(serverAnalysis, lmOutput.ExecutionTime, analyzedActions, auditActions);
                    }
                    else
                    {
                        _lmLogger.Info("Not licensed for License Managers monitoring. Collected data will be ignored");
                    }
                }

                OnRequestEnd();
                _lmLogger.DebugFormat(
                    "END ---------- process license output from {0}@{1}, at bravatia server UTC:{2} of lmOutput.ExecutionTime :{3}",
                    lmOutput.Port, lmOutput.Host, DateTime.UtcNow, lmOutput.ExecutionTime);

                // Callers get the header even when the database was not updated, and an empty
                // header when analysis produced nothing.
                return serverAnalysis?.Header ?? new LicenseManagerHeader();
            }
        }

        /// <summary>
        /// Malformed output and default analyses must not drive license recalculation.
        /// </summary>
        private bool AnalysisValidForLicenseProcessing(ILicenseManagerAnalysis serverAnalysis)
        {
            return !serverAnalysis.IsDefault && serverAnalysis.Header.Status != LicenseManagerStatus.Malformed;
        }

        /// <summary>
        /// An exit-code status takes precedence and returns at once. Otherwise the template
        /// analyzer parses the output. No request context is opened and nothing is stored.
        /// </summary>
        public ILicenseManagerHeader AnalyzeStatus(LicenseOutput lmOutput)
        {
            ILicenseManagerHeader status = new LicenseManagerHeader();

            if (lmOutput == null) return status;

            var exitCodeStatus = AnalyzeStatusOutput(lmOutput);
            if (exitCodeStatus != null)
            {
                status.Status = exitCodeStatus.Value;
                return status;
            }


            var serverAnalysis = _analyzerTemplate.Analyze(lmOutput, _configServer.HasLicenseFile == '1');

            if (serverAnalysis != null)
            {
                status = serverAnalysis.Header;
            }

            return status;
        }

        /// <summary>
        /// Servers without a license file always recalculate. For a license-file server, a validity
        /// of 10:00 with an execution time of 10:05 gives true, a null validity gives true, and a
        /// validity of 11:00 gives false.
        /// </summary>
        private bool LicensesCalculationRequired(DateTime executionTime)
        {
            bool licenseCalculationIsRequired = _configServer.HasLicenseFile == '0';

            if (!licenseCalculationIsRequired)
            {
                if (_configServer.LicensesValidUntil == null ||
                    _configServer.LicensesValidUntil <= executionTime)
                {
                    _lmLogger.DebugFormatEx(
                        $"License recalculation is required. Licenses validation time: {_configServer.LicensesValidUntil} is earlier than execution time: {executionTime}");
                    licenseCalculationIsRequired = true;
                }
                else
                {
                    _lmLogger.DebugFormatEx(
                        $"License recalculation is NOT required. Licenses are still valid for execution time. (valid until: {_configServer.LicensesValidUntil}. execution time: {executionTime})");
                }
            }
            return licenseCalculationIsRequired;
        }

        /// <summary>
        /// Failures are only logged as warnings, so a problem in error reporting never stops
        /// processing of the output.
        /// </summary>
        private void OnRequestStart(LicenseOutput lmOutput)
        {
            try
            {
                CurrentRequest.OnNewRequest(new ReportHandler(_lmLogFolder, _customerName, _configServer.Description, _lmLogger), lmOutput.ExecutionTime, isLogsOnly: false);
                if (CurrentRequest.ReportHandler.CanReportError)
                    CurrentRequest.ErrorDataCollector.AddRequestElement("LicenseOutput", lmOutput);
            }
            catch (Exception e)
            {
                _lmLogger.Warn("New request handling failed", e);
            }
        }

        private void OnRequestStart(LogsOnlyData logsOnlyData)
        {
            try
            {
                // Logs-only request times are in the server's local time and are converted to UTC
                // with the configured time zone before the request starts.
                var executionTimeUtc = TimeZoneInfo.ConvertTimeToUtc(logsOnlyData.RequestTimeServerLocal, _timeZone);
                CurrentRequest.OnNewRequest(new ReportHandler(_lmLogFolder, _customerName, _configServer.Description, _lmLogger), executionTimeUtc, isLogsOnly: true);
                if (CurrentRequest.ReportHandler.CanReportError)
                    CurrentRequest.ErrorDataCollector.AddRequestElement("LogsData", logsOnlyData);
            }
            catch (Exception e)
            {
                _lmLogger.Warn("New request handling failed", e);
            }
        }

        /// <summary>
        /// The finally block clears the request context even if reporting throws, so the next
        /// output starts fresh.
        /// </summary>
        private void OnRequestEnd()
        {
            try
            {
                if (CurrentRequest.ErrorDataCollector.HasError() && CurrentRequest.ReportHandler.CanReportError)
                    CurrentRequest.ReportHandler.ReportOnError(CurrentRequest.ErrorDataCollector);
            }
            catch (Exception exception)
            {
                _lmLogger.Warn("ReportOnError failed", exception);
            }
            finally
            {
                CurrentRequest.Clear();
            }
        }

        /// <summary>
        /// Non-Triad servers always count as the same master. In Triad mode the result is true only
        /// when the caller reports master and its handler is the tracked master.
        /// </summary>
        internal bool IsSameMaster(PortHandler currentPortHandler, bool isMaster)
        {
            if (ConfigServer.IsTriad != '1') // not Triad
                return true;

            if (currentPortHandler == null || !isMaster)
                return false;

            return ReferenceEquals(MasterPortHandler, currentPortHandler);
        }

        /// <summary>
        /// Acts only for Triad servers and headers that come from a master. If the tracked master
        /// reports a non-OK status and the plugin cannot analyze master state, SelectBestMaster
        /// picks a replacement. If the plugin can analyze it, a different handler reporting as
        /// master takes over. Returns true when the tracked master changed.
        /// </summary>
        internal bool CheckUpdateMaster(PortHandler currentPortHandler, ILicenseManagerHeader header)
        {
            if (currentPortHandler == null || header == null)
                return false;

            bool isMasterChanged = false;
            if (ConfigServer.IsTriad == '1' && header.IsFromMaster) // Triad handling
            {
                // The handler's latest status is recorded for every master-reporting header,
                // before any reselection.
                currentPortHandler.LastStatus = header.Status;
                if (ReferenceEquals(MasterPortHandler, currentPortHandler))
                {
                    if (header.Status != LicenseManagerStatus.OK &&
                        !Plugin.Config.SupportIsMasterAnalyzing)
                    {
                        MasterPortHandler = SelectBestMaster(currentPortHandler);
                        isMasterChanged = !ReferenceEquals(currentPortHandler, MasterPortHandler);
                        _lmLogger.DebugFormat("Server status is {0}, updating Current Master from {1} to {2}",
                            header.Status, currentPortHandler, MasterPortHandler);
                    }
                }
                else if (Plugin.Config.SupportIsMasterAnalyzing)
                {
                    _lmLogger.DebugFormat("Updating Current Master from:{0} to:{1}", MasterPortHandler, currentPortHandler);
                    MasterPortHandler = currentPortHandler;
                    isMasterChanged = true;
                }
            }

            return isMasterChanged;
        }

        private bool IsMaster(string host, string port)
        {
            // An unknown host/port yields a null handler and therefore false.
            var portHandler = GetPortHandler(host, port);

            return IsMaster(portHandler);
        }

        private bool IsMaster(PortHandler portHandler)
        {
            return portHandler != null && ReferenceEquals(portHandler, MasterPortHandler);
        }

        /// <summary>
        /// The time check runs first. If it fails, the header is already marked unreachable and no
        /// feature is grouped, filtered or checked.
        /// </summary>
        private void ValidateServerAnalysis(LicenseOutput lmOutput, ILicenseManagerAnalysis serverAnalysis)
        {
            using (new LogStageNamer("ValidateParsing"))
            {
                if (!ValidateRequestTimeNearExecutionTime(lmOutput, serverAnalysis))
                {
                    return;
                }

                AlertNoLicenseFile(serverAnalysis);
                ValidateFeatures(serverAnalysis);

                IList<License> dbDupLicenses = null;
                // Duplicate-group licenses from the database are loaded only when the plugin
                // enables this suppression; otherwise null is passed to the grouping step.
                if (_lmPlugin.Config.SuppressActiveSessionsByFeatureDefinitionInDB)
                {
                    var licenseRepository = new LicenseRepository(_customerName);
                    dbDupLicenses = licenseRepository.GetActiveDupsPerServer(_configServer);
                    _lmLogger.InfoFormat("There are {0} elements in the DB(JALDEREN_LICENSE_INVENTORY) where server ID is {1}, DupGroup is NOT null and DateToUTC is null", dbDupLicenses.Count, _configServer.ID);
                }

                if (serverAnalysis.Features != null)
                {
                    bool validationHadError = false;
                    foreach (var feature in serverAnalysis.Features)
                    {
                        if (feature.ActiveLicenses != null)
                        {
                            //Group actives always by DupGroup
                            GroupActiveSessionsByDupGroupFromDB(dbDupLicenses, feature);

                            //Group actives by GroupByValue if it feature suppported it
                            GroupActiveSessionsByGroupByValue(feature);



                            // Sessions are sorted by start time after grouping, because
                            // GroupActiveSessionsByGroupByValue does not keep their order.
                            feature.ActiveLicenses = feature.ActiveLicenses.OrderBy(al => al.LmStartTime).ToList();


                            // Because of the short-circuit, once one feature fails, later features
                            // in this pass skip the quantity check.
                            validationHadError = validationHadError || ValidateFeatureLevelsAndQuantities(serverAnalysis, feature);

                            VerifyActiveSessionsStartTimeBeforeExecutionTime(lmOutput, feature);
                        }
                    }

                    // Remembered for the next pass, where it lowers the bar for reporting an
                    // incident. It is only updated when the analysis has features.
                    _prevServerAnalysisValidationHadError = validationHadError;
                }

                ValidateFeatureUniqueness(serverAnalysis);
            }
        }

        /// <summary>
        /// Drops sessions that start after the execution time, but keeps the FIRST_EXECUTION_TIME
        /// marker value. For example, with execution at 10:00, a session starting at 10:02 is
        /// removed.
        /// </summary>
        public void VerifyActiveSessionsStartTimeBeforeExecutionTime(LicenseOutput lmOutput, ILicenseManagerFeature feature)
        {
            var sessionsWithBadStartTime = feature.ActiveLicenses
                .Where(u => u.LmStartTime != Tools.FIRST_EXECUTION_TIME && u.LmStartTime > lmOutput.ExecutionTime)
                .ToList();

            if (sessionsWithBadStartTime.Any())
            {
                _lmLogger.InfoFormat("{0} sessions of feature: [{1} exceed excution time [{2}] and will be removed", sessionsWithBadStartTime.Count, feature, lmOutput.ExecutionTime);
                feature.ActiveLicenses = feature.ActiveLicenses.Except(sessionsWithBadStartTime).ToList();
            }
        }

        /// <summary>
        /// Checks active plus reserved quantity against the feature. For example, sessions of 2 and
        /// 3 licenses plus 1 reserved pass 6. An incident is raised only for features with no error
        /// type, and only when the previous pass also failed or the gap exceeds tolerance. The
        /// feature's usage is removed on every failure.
        /// </summary>
        private bool ValidateFeatureLevelsAndQuantities(ILicenseManagerAnalysis serverAnalysis,
            ILicenseManagerFeature feature)
        {
            bool validationHadError = false;
            int activeQuantity = feature.ActiveLicenses.Sum(u => u.NumOfLicenses);
            int reserved = feature.CurrentlyReservedLicenses == null
                ? 0
                : feature.CurrentlyReservedLicenses.Sum(r => r.Quantity);
            
            var validator = ValidateAnalyzedUsage(feature, activeQuantity + reserved);
            if (!validator.IsValid())
            {
                validationHadError = true;
                if (feature.ErrorType == FeatureErrorType.None)
                {
                    if (_prevServerAnalysisValidationHadError || validator.GapBeyondTolerance())
                    {
                        var incident = new Incident(ErrorType.ValidateAnalyzedUsage, "ValidateAnalyzedUsage failed", null);
                        incident.Add("LicenseManagerFeature", feature);
                        incident.Add("LicenseInUse", feature.ActiveLicenses);
                        incident.Add("FeatureStatisticSupport", _lmPlugin .FeatureUsageStatisticsSupport);
                        CurrentRequest.ErrorDataCollector.AddIncident(incident);
                    }
                }
                else
                {
                    _lmLogger.InfoFormatEx($"feature {feature.Name} is erroneous. No incident reported");
                }

                RemoveFeatureUsage(feature, serverAnalysis.Features);
            }

            return validationHadError;
        }

        /// <summary>
        /// Keeps one session per GroupByValue: the one with the most licenses, with ties going to
        /// the earliest start. For example, (1, 9:00), (3, 9:30) and (3, 9:10) reduce to (3, 9:10).
        /// Sessions without a value are all kept and follow the grouped ones.
        /// </summary>
        private static void GroupActiveSessionsByGroupByValue(ILicenseManagerFeature feature)
        {
            var processFeature = new List<ILicenseInUse>();
            processFeature.AddRange(feature.ActiveLicenses.Where(u => u.GroupByValue != null)
                .GroupBy(u => new { u.GroupByValue })
                .Select(grp => grp.OrderByDescending(u => u.NumOfLicenses).ThenBy(u => u.LmStartTime).First()));

            processFeature.AddRange(feature.ActiveLicenses.Where(u => u.GroupByValue == null).ToList());

            feature.ActiveLicenses = processFeature;
        }

        /// <summary>
        /// When the output has no request time, the execution time is used and the check passes.
        /// When the gap is too large, the check passes only for demo data; otherwise the header
        /// becomes ServerUnreachable with a TimeMismatch state and false is returned.
        /// </summary>
        private bool ValidateRequestTimeNearExecutionTime(LicenseOutput lmOutput, ILicenseManagerAnalysis serverAnalysis)
        {
            if (!serverAnalysis.Header.RequestTimeUtc.HasValue)
            {
                _lmLogger.InfoFormatEx($"License output [{_configServer.LmType}] does not contain request time. Request time will get the value of execution time [{lmOutput.ExecutionTime}]");
                serverAnalysis.Header.RequestTimeUtc = lmOutput.ExecutionTime;
            }
            else
            {
                _lmLogger.InfoFormatEx($"Request time (extracted from output): [{serverAnalysis.Header.RequestTimeUtc}]");

                if (!ValidateRequestTimeMatchExecutionTime(serverAnalysis.Header.RequestTimeUtc.Value, lmOutput.ExecutionTime))
                {
                    if (!_readingDemoData)
                    {
                        string msg = $"The gap between RequestTime (from output) and ExecutionTime (executed in {(lmOutput.ExecutionEnvironment == CommandExecutionEnvironment.Broker ? "Broker" : "BravaTia Server")}) is too big. RequestTime:{serverAnalysis.Header.RequestTimeUtc}, ExecutionTime:{lmOutput.ExecutionTime} ";
                        _lmLogger.Error(msg);
                        serverAnalysis.Header.Status = LicenseManagerStatus.ServerUnreachable;
                        serverAnalysis.Header.StatusDescription = new OutputState
                        {
                            Key = OutputStateKey.TimeMismatch,
                            Message = msg
                        };
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The logs-only variant only checks for a missing license file.
        /// </summary>
        private void ValidateServerAnalysis(LogsOnlyData logsOnlyData, ILicenseManagerAnalysis serverAnalysis)
        {
            using (new LogStageNamer("ValidateParsing"))
            {
                AlertNoLicenseFile(serverAnalysis);
            }
        }

        /// <summary>
        /// The gap may go either way but must be strictly under 90 seconds. For example, 10:00:00
        /// against 10:01:29 passes and 10:01:30 fails.
        /// </summary>
        public bool ValidateRequestTimeMatchExecutionTime(DateTime requestTimeUtc, DateTime executionTimeUtc)
        {
            return Math.Abs((requestTimeUtc - executionTimeUtc).TotalSeconds) < 90 ;
        }

        /// <summary>
        /// Features equal under LicenseManagerFeatureKey are merged into the first of their group,
        /// and the others are removed from the analysis. GroupBy buffers its groups when
        /// enumeration starts, so removing items from Features inside the loop does not disturb it.
        /// </summary>
        public void ValidateFeatureUniqueness(ILicenseManagerAnalysis serverAnalysis)
        {
            _lmLogger.InfoFormat("Validating Feature Uniqueness for serverAnalysis RequestTimeUtc:{0}", serverAnalysis.Header.RequestTimeUtc);
            var uniquenessComparer = new LicenseManagerFeatureKey();
            foreach (var featureGroup in serverAnalysis.Features.GroupBy(f => f, uniquenessComparer))
            {
                ILicenseManagerFeature firstFeature = featureGroup.First();

                if (featureGroup.Count() > 1) //more then one feature with the same key
                {
                    _lmLogger.InfoFormat("Plugin returned {0} features with the same key {1}.", featureGroup.Count(), firstFeature.GetKeyString());

                    //Merge all features (its active sessions) of the group into one feature
                    foreach (var group in featureGroup.Skip(1))
                    {
                        firstFeature.Merge(group);
                        
                        //Remove the merged feature from the analysis
                        if (!serverAnalysis.Features.Remove(group))
                        {
                            _lmLogger.ErrorFormat("Failed to remove duplicate feature from serverAnalysis. Feature:{0} ", group.Name);
                            // This exception leaves ProcessLicenseOutput before OnRequestEnd runs.
                            // In ReadLM it is caught and logged.
                            throw new Exception($"Failed validating uniqueness of features in serverAnalysis. server:{_configServer.Description}, analysis time:{serverAnalysis.Header.RequestTimeUtc}");
                        }
                    }
                }
            }
        }
    }
}
