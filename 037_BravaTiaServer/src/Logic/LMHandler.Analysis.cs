/*
 * Analyzes license-manager output and log data for one configured server, using the shared
 * _configServer, _lmPlugin, _lmLogger and _customerName state of the handler. Analyze is the main
 * path: it first checks whether usage changed since the last run, and only runs the full analyzer
 * template when it did. Audit log actions and usage log actions (IN, OUT, DENIAL) are parsed
 * separately from the log sections carried with the output. Helpers then adjust the resulting
 * features: grouping sessions by the dup group of matching database licenses, clearing usage of
 * invalid features, and marking the header and raising console alerts for missing license files or
 * fatal feature errors.
 */
namespace BravaTia.Server.Logic
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using log4net;
    using BravaTia.LicenseManager.Plugin;
    using BravaTia.LicenseManager.Plugin.Analyze;
    using BravaTia.LicenseManager.Plugin.Common;
    using BravaTia.LicenseManager.Plugin.Execute;
    using BravaTia.Server.DAL.Domain;
    using BravaTia.Server.DAL.Repositories;
    using BravaTia.Server.Enums;
    using BravaTia.Server.Logic.Broker;
    using BravaTia.Server.Logic.Offline;
    using BravaTia.Server.Utils;
    using BravaTia.Server.VO.BrokerMessages;
    using BravaTia.Shared.Public;
    using BravaTia.Shared.Public.Enums;
    using global::SeltaNo.Shared;

    public partial class LMHandler
    {
        /// <summary>
        /// Returns an empty string when the message is passed to the license handler, and an XML
        /// error message only when no handler is configured for this server.
        /// </summary>
        internal string HandleLicenseFileMessage(LicenseFilesUpdateMessage licenseFilesMessage)
        {
            string result = string.Empty;
            if (_licenseHandler != null)
            {
                _licenseHandler.HandleLicenseMessage(licenseFilesMessage);
            }
            else
            {
                string msg = string.Format("Server {0} does not have a licenseFilesHandler, Configuration problems", _configServer.Description);
                _lmLogger.Warn(msg);
                result = XMLBuilder.BuildErrorMessage(msg);
            }
            return result;
        }

        /// <summary>
        /// Gives sessions a GroupByValue built from the DupGroup flags of the best-matching
        /// database license, and does nothing unless the plugin flag
        /// SuppressActiveSessionsByFeatureDefinitionInDB is set. For example, with flags UserName
        /// and Host processed in that order, a session of user u on workstation w ends with ":u:w".
        /// </summary>
        private void GroupActiveSessionsByDupGroupFromDB(IList<License> duppedLicensesInDB, ILicenseManagerFeature feature)
        {
            _lmLogger.InfoFormat("Feature name is {0}", feature.Name);
            if (!_lmPlugin.Config.SuppressActiveSessionsByFeatureDefinitionInDB)
            {
                _lmLogger.InfoFormat("SuppressActiveSessionsByFeatureDefinitionInDB is false");
                return;
            }
            if (feature.ActiveLicenses == null || feature.ActiveLicenses.Count == 0)
            {
                _lmLogger.InfoFormat("No active licenses for feature {0}", feature.Name);
                return;
            }
            // Only sessions whose GroupByValue is still null are selected, so sessions that
            // already carry a grouping value keep it.
            List<ILicenseInUse> licenseInUseWithGroupByValue = feature.ActiveLicenses.Where(u => u.GroupByValue == null).ToList();
            if (licenseInUseWithGroupByValue != null && licenseInUseWithGroupByValue.Count > 0)
            {
                if (duppedLicensesInDB != null && duppedLicensesInDB.Count > 0)
                {
                    List<License> bestLicenses = GetBestLicenses(duppedLicensesInDB, feature);
                    if (bestLicenses != null && bestLicenses.Count > 0)
                    {
                        // The first best match decides the grouping; when the best matches
                        // disagree on DupGroup, a warning is logged and the first one still wins.
                        License mostCommonLicense = bestLicenses.FirstOrDefault();
                        if (bestLicenses.Select(l => l.DupGroup).Distinct().Count() > 1)
                        {
                            _lmLogger.WarnFormat("Not all DupGroups are the same for best matched lics. BravaTia will use DupGroup:{0}", mostCommonLicense.DupGroup);
                        }
                        if (mostCommonLicense != null && mostCommonLicense.DupGroup != null &&
                            mostCommonLicense.DupGroup != FLEXlmDupGroup.None)
                        {
                            _lmLogger.InfoFormat("Feature: {0} has DUP GROUP: {1} in DB. Applying Group By for its {2} sessions", feature.Name, mostCommonLicense.DupGroup.ToString(), licenseInUseWithGroupByValue.Count);
                            // Select is lazy, so ToList forces the lambda to run on every session;
                            // the value is reset to an empty string so each flag below can append
                            // its part.
                            licenseInUseWithGroupByValue.Select(l => { l.GroupByValue = ""; return l; }).ToList();
                            // Each set flag of the combined DupGroup is visited, and the parts are
                            // appended in the order GetFlags yields them.
                            foreach (FLEXlmDupGroup group in mostCommonLicense.DupGroup.GetFlags())
                            {
                                switch (group)
                                {
                                    case FLEXlmDupGroup.UserName:
                                        licenseInUseWithGroupByValue.Select(l => { l.GroupByValue += ":" + l.LicenseUser.UserName; return l; }).ToList();
                                        break;
                                    case FLEXlmDupGroup.Host:
                                        licenseInUseWithGroupByValue.Select(l => { l.GroupByValue += ":" + l.WorkstationName; return l; }).ToList();
                                        break;
                                    case FLEXlmDupGroup.Display:
                                        // For the Display flag, the feature's Vendor is appended
                                        // to every session, so it adds the same part to all of
                                        // them.
                                        licenseInUseWithGroupByValue.Select(l => { l.GroupByValue += ":" + feature.Vendor; return l; }).ToList();
                                        break;
                                    case FLEXlmDupGroup.Vendor:
                                        // The Vendor flag replaces the whole value with "SITE",
                                        // dropping any parts added by earlier flags, so all
                                        // selected sessions fall into one group.
                                        licenseInUseWithGroupByValue.Select(l => { l.GroupByValue = "SITE"; return l; }).ToList();
                                        break;
                                }
                            }
                        }
                    }
                    else
                    {
                        _lmLogger.InfoFormat("Feature {0} isn't in the list fetched from JALDEREN_LICENSE_INVENTORY above", feature.Name);
                        return;
                    }

                }
                else
                {
                    _lmLogger.InfoFormat("List fetched from JALDEREN_LICENSE_INVENTORY above is empty");
                    return;
                }
            }
            else
            {
                _lmLogger.InfoFormat("For feature {0} no Active Licenses with GroupByValue == NULL", feature.Name);
            }
        }

        /// <summary>
        /// Keeps licenses with the feature's name and license type and a DupGroup other than None,
        /// then narrows by Version and then by AdditionalKey, each only while more than one
        /// candidate remains and the feature's value is non-empty. For example, three matches of
        /// which two have the feature's Version leave two, and the AdditionalKey filter then
        /// narrows those. Either filter can narrow the list to zero.
        /// </summary>
        private static List<License> GetBestLicenses(IList<License> duppedLicensesInDB, ILicenseManagerFeature feature)
        {
            List<License> bestLicenses = duppedLicensesInDB.Where(l => l.Name.Equals(feature.Name)
                                                                       && l.LicenseType == feature.LicenseType && l.DupGroup != null && l.DupGroup != FLEXlmDupGroup.None)
                .ToList();
            if (!bestLicenses.IsNullOrEmpty())
            {
                if (bestLicenses.Count > 1 && !string.IsNullOrEmpty(feature.Version))
                {
                    bestLicenses = bestLicenses.Where(l => l.Version != null && l.Version.Equals(feature.Version)).ToList();
                }
                if (bestLicenses.Count > 1 && !string.IsNullOrEmpty(feature.AdditionalKey))
                {
                    bestLicenses = bestLicenses.Where(l => l.AdditionalKey != null && l.AdditionalKey.Equals(feature.AdditionalKey)).ToList();
                }
            }
            return bestLicenses;
        }

        /// <summary>
        /// Empties the feature's sessions and those of every feature whose ParentPackage name
        /// equals this feature's name. Each ActiveLicenses is replaced with a new empty list rather
        /// than cleared in place.
        /// </summary>
        private void RemoveFeatureUsage(ILicenseManagerFeature feature, IList<ILicenseManagerFeature> features)
        {
            _lmLogger.ErrorFormat("Feature: {0} failed validity test. Its (and all of its componenets') usage will be cleared", feature.Name);
            IList<ILicenseManagerFeature> componentFeatures = features.Where(f => f.ParentPackage != null && f.ParentPackage.Name == feature.Name).ToList();
            if (componentFeatures != null && componentFeatures.Count > 0)
            {
                foreach (ILicenseManagerFeature componentFeature in componentFeatures)
                {
                    _lmLogger.ErrorFormat("Clearing {0} sessions from {1} [Component Feature of package: {2}]", componentFeature.ActiveLicenses.Count(), componentFeature.Name, feature.Name);
                    componentFeature.ActiveLicenses = new List<ILicenseInUse>();
                }
            }
            _lmLogger.ErrorFormat("Clearing {0} sessions from {1}", feature.ActiveLicenses.Count(), feature.Name);
            feature.ActiveLicenses = new List<ILicenseInUse>();
        }

        private void AlertNoLicenseFile(ILicenseManagerAnalysis serverAnalysis)
        {
            // The check runs only when the server is configured with HasLicenseFile equal to the
            // character '1'. It overwrites the header status only when the repository reports no
            // valid license file.
            if (_configServer.HasLicenseFile == '1')
            {
                LMLicenseFileRepository LMLicenseFileRepository = new LMLicenseFileRepository(_customerName);
                if (!LMLicenseFileRepository.HasValidLicenseFile(_configServer))
                {
                    serverAnalysis.Header.Status = LicenseManagerStatus.NoValidLicenseFile;
                    serverAnalysis.Header.StatusDescription.Message =
                        $"License File Missing - BravaTia Broker on server {_configServer.Description} did not send any license file to BravaTia server. Check broker configuration";                    
                }                
            }
        }

        /// <summary>
        /// Only a CompositeLicenseOutput carries log sections; any other output yields an empty
        /// list. The audit log sections are each parsed with their own vendor, and the results are
        /// concatenated in order.
        /// </summary>
        private IList<IAuditLogAction> AnalyzeAuditActions(LicenseOutput lmOutput)
        {
            IList<IAuditLogAction> auditLogActions = new List<IAuditLogAction>();
            using (new LogStageNamer("ParsingAuditActions"))
            {
                if (lmOutput is CompositeLicenseOutput)
                {
                    foreach (LogData ld in ((CompositeLicenseOutput)lmOutput).LogsData.Where(ld => ld.LogType == LogReaderType.AuditLog))
                    {
                        if (ld.Data != null)
                        {
                            IList<IAuditLogAction> parsedLogData = ParseAuditLogData(ld.Data.ToArray(), ld.Vendor);
                            auditLogActions = auditLogActions.Concat(parsedLogData).ToList();
                        }
                    }
                }
                _lmLogger.DebugFormat("Analyzed {0} audit log actions for lmOutput.ExecutionTime:{1}", auditLogActions.Count, lmOutput.ExecutionTime);
            }
            return auditLogActions;
        }

        /// <summary>
        /// Returns the parsed usage actions keyed by IN, OUT and DENIAL, merged over all debug and
        /// access log sections. The sections come from either a CompositeLicenseOutput or a
        /// LogsOnlyData message.
        /// </summary>
        private Dictionary<LogActionType, IList<ILogAction>> AnalyzeActions(object data)
        {
            IList<ILogAction> actions = new List<ILogAction>();
            var parsedLogData = new Dictionary<LogActionType, IList<ILogAction>>();
            // The three keys are seeded up front so that AddCurrentParsedData can index
            // parsedLogData by any of them without a missing-key error.
            parsedLogData.AddRangeOfKeysWithSameValue(new List<LogActionType>()
                {
                   LogActionType.IN,
                   LogActionType.OUT,
                   LogActionType.DENIAL
                }, actions);
            using (new LogStageNamer("ParsingActions"))
            {
                List<LogData> logsData = new List<LogData>();
                // If data is neither supported type, this stays at the default DateTime and
                // logsData stays empty, so nothing is parsed.
                DateTime prevExecutionTime = new DateTime();
                string forExecutionTime = string.Empty;
                if (data is CompositeLicenseOutput)
                {
                    forExecutionTime = string.Format(" for lmOutput.ExecutionTime:{0}", (data as CompositeLicenseOutput).ExecutionTime);
                    logsData = (data as CompositeLicenseOutput).LogsData;
                    prevExecutionTime = GetPrevExecutionTime((data as CompositeLicenseOutput).ExecutionTime);
                }
                else if (data is LogsOnlyData)
                {
                    logsData = (data as LogsOnlyData).LogsData;
                    // A logs-only message has no execution time, so the current UTC time serves as
                    // its reference when looking up the previous execution time.
                    DateTime sentTime = DateTime.UtcNow;
                    forExecutionTime = string.Format(" for logsOnly message sent on:{0}", sentTime);
                    prevExecutionTime = GetPrevExecutionTime(sentTime);
                }
                // Audit logs are excluded here; they are parsed by AnalyzeAuditActions.
                foreach (LogData ld in logsData.Where(ld => ld.LogType == LogReaderType.DebugLog || ld.LogType == LogReaderType.AccessLog))
                {
                    if (ld.Data != null)
                    {
                        // Each section is parsed with its own vendor, server-local date and host
                        // id, and with the shared previous execution time.
                        Dictionary<LogActionType, IList<ILogAction>> currentParsedLogData = ParseLogData(ld.Data.ToArray(), ld.Vendor, ld.ServerLocalDate, ld.HostId, prevExecutionTime);
                        AddCurrentParsedData(parsedLogData, currentParsedLogData, LogActionType.IN);
                        AddCurrentParsedData(parsedLogData, currentParsedLogData, LogActionType.OUT);
                        AddCurrentParsedData(parsedLogData, currentParsedLogData, LogActionType.DENIAL);
                    }
                }
                _lmLogger.DebugFormat("Analyzed {0} log actions {1}", actions.Count, forExecutionTime);
            }
            return parsedLogData;
        }

        /// <summary>
        /// Appends one action type's parsed actions to the accumulated dictionary by building a new
        /// concatenated list for that key. When currentParsedLogData is non-null it must contain
        /// the key, because its indexer is read directly. A null or empty list leaves the
        /// accumulated entry untouched.
        /// </summary>
        private static void AddCurrentParsedData(Dictionary<LogActionType, IList<ILogAction>> parsedLogData,
              Dictionary<LogActionType, IList<ILogAction>> currentParsedLogData, LogActionType logActionType)
        {
            if (currentParsedLogData != null && currentParsedLogData[logActionType] != null &&
                currentParsedLogData[logActionType].Count > 0)
            {
                parsedLogData[logActionType] =
                    (parsedLogData[logActionType].Concat(currentParsedLogData[logActionType])).ToList();
            }
        }

        private void ValidateFeatures(ILicenseManagerAnalysis serverAnalysis)
        {
            if (serverAnalysis.Features != null && serverAnalysis.Features.Count > 0)
            {
                // A feature counts as erroneous only when its ErrorMessage is non-blank after
                // trimming, and the header becomes Error only if every feature is erroneous.
                if (serverAnalysis.Features.Cast<ILicenseManagerFeature>().Where(feature => feature.ErrorMessage != null && feature.ErrorMessage.Trim() != "").Count() ==
                    serverAnalysis.Features.Count)
                {
                    serverAnalysis.Header.Status = LicenseManagerStatus.Error;
                    serverAnalysis.Header.StatusDescription = new OutputState()
                    {
                        Message = "License Server requested successfully but all features in list are in erroneous state"
                    };
                }
                // A fatal feature sets Error regardless of the check above, and replaces its
                // StatusDescription when both apply.
                if (serverAnalysis.Features.Any(f => f.ErrorType == FeatureErrorType.Fatal))
                {
                    serverAnalysis.Header.Status = LicenseManagerStatus.Error;
                    serverAnalysis.Header.StatusDescription = new OutputState()
                    {
                        Message = string.Format("One or more features had fatal error. we ignore output from utc time :{0}",
                                                                            serverAnalysis.Header.RequestTimeUtc)
                    };
                    // Only the first fatal feature's message is stored in the persisted console
                    // alert, even when several features are fatal.
                    ILicenseManagerFeature errorFeature = serverAnalysis.Features.Where(f => f.ErrorType == FeatureErrorType.Fatal).FirstOrDefault();
                    if (errorFeature != null)
                    {
                        ConsoleAlert ca = new ConsoleAlert()
                        {
                            ParentServer = _configServer,
                            AlertTitle = serverAnalysis.Header.StatusDescription.Message,
                            Description = errorFeature.ErrorMessage,
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = "Alert",
                            Source = AlertSource.DataProcessing
                        };
                        ConsoleAlertRepository cr = new ConsoleAlertRepository(_customerName);
                        cr.Add(ca);
                    }
                }
            }
        }

        /// <summary>
        /// Compares this output with the previous one through PreAnalyze when possible. For
        /// unchanged usage from the same master, it returns a header-only result with
        /// IgnoreAnalysis set; otherwise it runs the full analyzer template. In both cases a status
        /// taken from the output overrides the header status, the output stream is closed, and the
        /// master is checked when there is a result.
        /// </summary>
        private ILicenseManagerAnalysis Analyze(LicenseOutput lmOutput, bool noActionsInOutput)
        {
            ILicenseManagerAnalysis result = null;
            using (new LogStageNamer("ParsingOutput"))
            {
                LicenseManagerStatus? outputStatus
                        = AnalyzeStatusOutput(lmOutput);
                PortHandler portHandler = GetPortHandler(lmOutput.Host, lmOutput.Port);
                PreAnalysis pa = new PreAnalysis();
                // PreAnalyze runs only when the usage hash is enabled and the output has no
                // actions; otherwise the default PreAnalysis is used.
                if (!_usageHashDisabled & noActionsInOutput)
                {
                    pa = _lmPlugin.Analyzer.PreAnalyze(lmOutput);
                }
                else
                {
                    _lmLogger.InfoFormat(string.Format("PreAnalyzeis not required (Analyze anyway!) since usageHash is Disabled:{0} or there are actions in output:{1}",
                                           _usageHashDisabled, !noActionsInOutput));
                }
                // Skipping the full analysis needs both unchanged usage and the same master side
                // as recorded for this port, so a switch between master and non-master triggers
                // full processing.
                if (pa.IsSameUsage && IsSameMaster(portHandler, pa.Header.IsFromMaster))
                {
                    _lmLogger.InfoFormat("License output for [{0}] is the same as previous, no need for processing, just time/status updates", _configServer.Description);
                    pa.Header.Status = outputStatus.HasValue ? outputStatus.GetValueOrDefault() : pa.Header.Status;
                    HandleSameUsage(pa, lmOutput);
                    result = new LicenseManagerAnalysis()
                    {
                        Header = pa.Header,
                        IgnoreAnalysis = true
                    };
                }
                else
                {
                    _lmLogger.Info("Output is different from previous");

                    if (_lmLogger.IsDebugEnabled || (_specialLogger != null && _specialLogger.IsDebugEnabled))
                    {
                        // Reading the whole stream for debug logging consumes it, so below it is
                        // rebuilt as a UTF-8 memory stream over the same text for the analyzer to
                        // read from the start.
                        string content = lmOutput.OutputStream.ReadToEnd();
                        if (_lmLogger.IsDebugEnabled)
                        {
                            _lmLogger.DebugFormat("License output for [{0}]:\r\n{1}", _configServer.Description, content);
                        }
                        if (_specialLogger != null && _specialLogger.IsDebugEnabled)
                        {
                            _specialLogger.DebugFormat("License output for [{0}]:\r\n{1}", _configServer.Description, content);
                        }
                        MemoryStream memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(content));
                        lmOutput.OutputStream = new StreamReader(memoryStream, Encoding.UTF8);
                    }
                    // The customer setting must equal "true" after lowercasing and trimming, and
                    // the plugin must also ask for this processing, before the stream is rewritten
                    // for user names containing spaces.
                    if (CustomerMapper.Map[_customerName].Config.Get("support_spacious_usernames").ToLower().Trim() == "true"
                        && _lmPlugin.Config.NeedProcessingForSupportOfSpacesInUserNames)
                    {
                        lmOutput.OutputStream = HandleUsersWithSpacesInName(lmOutput.OutputStream);
                    }
                    // The analyzer is told whether this server is configured to have a license
                    // file, using the same '1' flag that AlertNoLicenseFile checks.
                    result = _analyzerTemplate.Analyze(lmOutput, _configServer.HasLicenseFile == '1');
                    if (result != null)
                    {
                        result.Header.Status = outputStatus.HasValue ? outputStatus.GetValueOrDefault() : result.Header.Status;
                    }
                }
                // The stream is closed on both paths, so callers cannot read lmOutput.OutputStream
                // after Analyze returns.
                lmOutput.OutputStream.Close();
                lmOutput.OutputStream.Dispose();
                // Master tracking for the port is updated only when a result exists; a null from
                // the analyzer template leaves it unchanged.
                if (result != null)
                {
                    CheckUpdateMaster(portHandler, result.Header);
                }
            }

            return result;
        }
    }
}
