/*
 * Takes license manager output, turns it into status, log and audit data through the plugin
 * analyzer, and writes the results to the customer database. RunLicenseOutputCommand produces the
 * raw LicenseOutput, either by running the plugin executer or by reading a demo file.
 * AnalyzeStatusOutput, ParseLogData and ParseAuditLogData turn dedicated status text and log lines
 * into plugin objects. UpdateDataBase compares the analysis with the open sessions, raises console
 * alerts, closes sessions and persists usage. HandleSameUsage only refreshes status and
 * timestamps. These methods share the in-memory _configServer, which they change before saving it
 * through LicenseServerRepository, and the UpdateServerSideSamplingOnStatusUpdate flag, which
 * RunLicenseOutputCommand resets and the status updates read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Broker;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Utils;
using BravaTia.Server.Utils.ErrorReport;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared.LicenseServerPlugin;
using IsolationLevel = System.Data.IsolationLevel;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Logic
{
    public partial class LMHandler
    {
        /// <summary>
        /// Copies the pre-analysis header into _configServer and saves it, but leaves the session
        /// tables alone. The status date falls back to the output's ExecutionTime when the header
        /// carries no request time.
        /// </summary>
        private void HandleSameUsage(PreAnalysis preAnalysis, LicenseOutput lmOutput)
        {
            _configServer.Status = preAnalysis.Header.Status;
            _configServer.StatusDateUTC = preAnalysis.Header.RequestTimeUtc ?? lmOutput.ExecutionTime;
            // Only Up and Failover count as a successful query. Any other status keeps the earlier
            // RecentSuccessfulQueryDateUTC, so that field still holds the time of the last good
            // contact.
            if (preAnalysis.Header.Status == LicenseManagerStatus.Up || preAnalysis.Header.Status == LicenseManagerStatus.Failover)
            {
                _configServer.RecentSuccessfulQueryDateUTC = _configServer.StatusDateUTC;
            }
            // Long messages are cut to 255 characters, so a 300-character message is stored as its
            // first 255 characters, while a null message stays null.
            _configServer.StatusDescription =
                             preAnalysis.Header.StatusDescription.Message != null
                             && preAnalysis.Header.StatusDescription.Message.Length > 255
                                 ? preAnalysis.Header.StatusDescription.Message.Substring(0, 255)
                                 : preAnalysis.Header.StatusDescription.Message;

            // Stays null unless the condition below holds, and UpdateServerStatus then receives
            // null.
            DateTime? licensesValidUntil = null;
            // Applies only to servers whose HasLicenseFile is '0' and that have had a successful
            // query. A success at 23:59 gives a limit just one minute later, while a success at
            // 00:01 gives almost 24 hours.
            if (_configServer.HasLicenseFile == '0' && _configServer.RecentSuccessfulQueryDateUTC != null)
            {
                // license valid until midnight the following day
                licensesValidUntil = (_configServer.RecentSuccessfulQueryDateUTC.Value.Date).AddDays(1);
                _configServer.LicensesValidUntil = licensesValidUntil; // save in-memory
            }

            // A new repository is created for each call and scoped by _customerName.
            LicenseServerRepository lsr = new LicenseServerRepository(_customerName);
            // The sampling flag is sent only when UpdateServerSideSamplingOnStatusUpdate is set;
            // otherwise a null char is passed in its place.
            lsr.UpdateServerStatus(_configServer.Status, _configServer.StatusDateUTC, _configServer.StatusDescription, _configServer.ID, _configServer.RecentSuccessfulQueryDateUTC, (UpdateServerSideSamplingOnStatusUpdate ? _configServer.ServerSideSampling : (char?) null), licensesValidUntil);

            // mark sessions & computers that were seen in the "unmanaged" server as seen now as well (e.g. for purposes of excluding idle computers from meters, picking top workstations, close stale sessions, etc.)
            HandleActiveAgentSessions();

            // The statistics refresh is skipped entirely until a feature statistics list has been
            // cached.
            if (_lastFeatureUsageStatisticsList != null)
                HandleFeatureStatisticsOnSameUsage(lmOutput, preAnalysis);
        }

        /// <summary>
        /// Every user/workstation pair in _lastActiveAgentUsersList gets the same timestamp as its
        /// recent activity. An empty list does nothing, and a pair with no record only logs a
        /// warning.
        /// </summary>
        private void HandleActiveAgentSessions()
        {
            // use the same timestamp for this batch of 0+ sessions
            DateTime now = DateTime.UtcNow;
            foreach (var userWorkstation in _lastActiveAgentUsersList)
            {
                // The customer must be present in CustomerMapper.Map. The same "now" is passed for
                // both date arguments.
                ActiveAgentUserHeader u = CustomerMapper.Map[_customerName].ActiveAgentUserService.GetAndUpdate(userWorkstation.UserName, userWorkstation.Workstation, now, now);
                if (u == null)
                    _lmLogger.Warn($"ActiveAgentUser does not exist for user: {userWorkstation.UserName} workstation: {userWorkstation.Workstation}.");
                else
                    _lmLogger.Debug(string.Format("Update ActiveAgentUser: {0}/{1} recent activity time to: {2}", u.User.UserName, u.Computer.Hostname, u.RecentProcessActivityDate));
            }
        }

        /// <summary>
        /// Returns null when the output is not composite or carries no StatusData, which tells the
        /// caller to work out the status from the main output. Otherwise it parses the dedicated
        /// status text through the plugin's ParseNodeStatus.
        /// </summary>
        private LicenseManagerStatus? AnalyzeStatusOutput(LicenseOutput lmOutput)
        {
            if (!(lmOutput is CompositeLicenseOutput))
            {
                return null;
            }

            CompositeLicenseOutput compositeOutput = lmOutput as CompositeLicenseOutput;
            if (string.IsNullOrEmpty(compositeOutput.StatusData))
            {
                _lmLogger.DebugFormatEx($"No dedicated port status message for license manager {lmOutput.Port}@{lmOutput.Host}. Port status will be analyzed from output");
                return null;
            }

            _lmLogger.DebugFormatEx($"Analyzing port status for license manager {lmOutput.Port}@{lmOutput.Host}. Port status message:\r\n{compositeOutput.StatusData}");

            // Recreate the port status output and overwrite the original status log message reader

            StatusCommandOutput statusCommandOutput = new StatusCommandOutput();
            // Wrapping the text in a UTF-8 MemoryStream lets the analyzer read it exactly as it
            // would read status command output.
            MemoryStream memoryStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(compositeOutput.StatusData));
            statusCommandOutput.OutputStream = new StreamReader(memoryStream);

            // Create a fake software license node
            int port;
            // A port that is not numeric, such as "abc", becomes 0, and the node is still built
            // and analyzed.
            if (!int.TryParse(compositeOutput.Port, out port))
            {
                port = 0;
            }

            LicenseManagerNode node = new LicenseManagerNode()
            {
                ServerName = compositeOutput.Host,
                Port = port
            };

            // HostSynonyms are passed along with the node, so the plugin gets other names for the
            // same host.
            LicenseManagerStatus status = _lmPlugin.Analyzer.ParseNodeStatus(statusCommandOutput, node, compositeOutput.HostSynonyms);

            _lmLogger.DebugFormatEx($"AnalyzeStatusOutput of server {lmOutput.Port}@{lmOutput.Host} : {status}");
            return status;
        }

        /// <summary>
        /// Moves the execution and output times of the cached statistics forward, first in the
        /// database and then in memory. The output time falls back to the execution time when the
        /// header has none.
        /// </summary>
        private void HandleFeatureStatisticsOnSameUsage(LicenseOutput lmOutput, PreAnalysis preAnalysis)
        {
            DateTime executionTimeUTC = lmOutput.ExecutionTime;
            DateTime outputTimeUTC = preAnalysis.Header.RequestTimeUtc ?? lmOutput.ExecutionTime;

            FeatureUsageStatisticsRepository featureUsageStatisticsRepository =
                new FeatureUsageStatisticsRepository(_customerName);

            int updateServerFeatureUsageStatisticsForSameOutput =
                featureUsageStatisticsRepository.UpdateServerFeatureUsageStatisticsForSameOutput(
                    _configServer, executionTimeUTC, outputTimeUTC);

            // Logs an error only when the plugin lacks per-feature statistics and the update count
            // is not exactly 1. When per-feature statistics are supported, any count is accepted.
            if (updateServerFeatureUsageStatisticsForSameOutput != 1 &&
                !_lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported)
            {
                PluginLogger.Instance().ErrorFormat(
                    $"{updateServerFeatureUsageStatisticsForSameOutput} records updated for feature usage statistic. Since IsFeatureUsageStatisticsSupported=false, we expect it to be 1");
            }

            // we assume that !IsFeatureUsageStatisticsSupported also means _lastFeatureUsageStatisticsList.Count()=1

            //Update execution time in memory objects.            
            foreach (FeatureUsageStatistics fus in _lastFeatureUsageStatisticsList)
            {
                fus.ExecutionTimeUtc = executionTimeUTC;
                fus.OutputTimeUtc = outputTimeUTC;
                // Without per-feature support, only the first element gets the new times and the
                // ALL_FEATURES name before the loop stops. With support, every element is updated.
                if (!_lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported)
                {
                    fus.FeatureName = ALL_FEATURES;
                    break;
                }
            }

            PluginLogger.Instance().DebugFormatEx(
                $"Feature usage statistics - Updated execution time & output time for same usage. License manager: [{_configServer?.Description}]. {updateServerFeatureUsageStatisticsForSameOutput} feature usage statistics records updated. ExecutionTimUtc: {executionTimeUTC}, OutputTimeUtc: {outputTimeUTC}");
        }

        /// <summary>
        /// Null data gives an empty list. Otherwise the plugin's result is returned as it stands,
        /// so it is null if the analyzer returns null.
        /// </summary>
        public IList<IAuditLogAction> ParseAuditLogData(string[] data, string vendor)
        {
            IList<IAuditLogAction> auditActions = new List<IAuditLogAction>();
            if (data != null)
            {
                auditActions = _lmPlugin.Analyzer.ParseAuditLogData(data);
                if (auditActions != null && auditActions.Count > 0)
                {
                    // Each parallel iteration writes only its own action, so no lock is needed to
                    // set the vendor.
                    Parallel.ForEach(auditActions, plugInAuditAction =>
                    {
                        plugInAuditAction.Vendor = vendor;
                    });
                }
            }
            else
            {
                _lmLogger.Debug("No audit data sent in message");
            }

            return auditActions;
        }

        /// <summary>
        /// The returned dictionary always has the Checkout, Denial and COactions keys. When data is
        /// null, all three lists are empty.
        /// </summary>
        public Dictionary<LogActionType, IList<ILogAction>> ParseLogData(string[] data, string vendor,
            DateTime lmServerTimestamp, int lmHostId, DateTime prevExecutionTimeUTC)
        {
            IList<ILogAction> actions = new List<ILogAction>();
            // Finds the host by ID. SingleOrDefault throws if two hosts share the same ID.
            var lmHost = _configServer.LMHosts.Where(h => h.ID == lmHostId).SingleOrDefault();
            IList<ILogAction> actionsOfTypeUse = new List<ILogAction>();
            IList<ILogAction> commaSplitedCheckoutsDenials = new List<ILogAction>();

            if (data != null)
            {
                // The analyzer gets DateTime.MinValue when the server has never had a successful
                // query.
                actions = _lmPlugin.Analyzer.ParseLogActions(lmServerTimestamp, data, vendor,
                    _configServer.RecentSuccessfulQueryDateUTC ?? DateTime.MinValue);
                // A null result from the plugin is logged as 0 actions.
                _lmLogger.DebugFormat("Received {0} log actions from Plugin", actions == null ? 0 : actions.Count);
                if (actions != null && actions.Count > 0)
                {

                    // Each action is stamped with the host's port, hostname and server timestamp
                    // before routing, so the denial and use lists split off below carry these
                    // values too.
                    Parallel.ForEach(actions, plugInAction =>
                    {
                        //Here we remap the usage actions

                        plugInAction.LicsrvPort = lmHost.Port;
                        plugInAction.LicsrvHostName = lmHost.Hostname;
                        plugInAction.LicsrvTimestamp = lmServerTimestamp;
                    });
                    // The router depends on whether the server has a license file ('1') and on the
                    // licensed multiple-pool vendors.
                    DenialsHandler denialsHandler =
                        new DenialsHandler(_configServer.HasLicenseFile == '1',
                            BravaTiaLicensingManager.Instance(_customerName).LicensedMultiplePoolVendors, _lmLogger);
                    // Because actions is passed by ref, RouteDenials can replace it, and the
                    // Checkout entry returned below then holds what routing left in it.
                    denialsHandler.RouteDenials(ref actions, out commaSplitedCheckoutsDenials, out actionsOfTypeUse);

                    // A port handler is ensured for this host and port only when at least one
                    // action was parsed.
                    GetOrAddPortHandler(lmHost.Hostname, lmHost.Port);
                }
            }
            else
            {
                _lmLogger.Debug("No data sent in message");
            }

            return new Dictionary<LogActionType, IList<ILogAction>>()
            {
                {LogActionType.Checkout, actions},
                {LogActionType.Denial, commaSplitedCheckoutsDenials},
                {LogActionType.COactions, actionsOfTypeUse}
            };
        }

        /// <summary>
        /// Builds a validator from the computed usage and the plugin's statistics support and runs
        /// Validate. The validator is returned so the caller can inspect its outcome.
        /// </summary>
        private AnalyzedUsageValidator ValidateAnalyzedUsage(ILicenseManagerFeature feature, int computedUsage)
        {
            AnalyzedUsageValidator analyzedValidator = new AnalyzedUsageValidator(computedUsage, feature,
                _lmPlugin.FeatureUsageStatisticsSupport.IsFeatureUsageStatisticsSupported,
                _lmLogger);
            analyzedValidator.Validate();
            return analyzedValidator;
        }

        /// <summary>
        /// Rewrites the stream so that each stored user name containing spaces appears with '&amp;'
        /// instead of spaces, for example "ab cd" becomes "ab&amp;cd". It returns the original
        /// reader when no such users exist. On any exception it returns null, so callers must
        /// handle a null reader.
        /// </summary>
        private StreamReader HandleUsersWithSpacesInName(StreamReader sr)
        {
            StreamReader output = null;
            try
            {
                UserRepository userRepository = new UserRepository(_customerName);
                IList<User> usersWithSpaces = userRepository.GetAllUserWithSpacesInUserName();
                if (usersWithSpaces != null && usersWithSpaces.Count > 0)
                {
                    // ReadToEnd consumes the original reader, which is why a new reader is built
                    // from the edited text.
                    string readerString = sr.ReadToEnd();
                    User[] users =
                        userRepository.GetListOfUsersOrderByUserNameContains(usersWithSpaces);                    
                    for (int i = 0; i < usersWithSpaces.Count; i++)
                    {
                        string s = users[i].UserName;
                        // In a Regex replacement string '$' starts a substitution, so each '$' is
                        // doubled to keep it literal.
                        s = s.Replace(' ', '&').Replace("$", "$$");
                        // The user name is matched as literal text and without regard to
                        // case.
                        readerString = System.Text.RegularExpressions.Regex.Replace(readerString,
                            System.Text.RegularExpressions.Regex.Escape(users[i].UserName), s, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    }

                    _lmLogger.Info("The reader string after names replacing " + readerString);
                    MemoryStream stream;
                    // The edited text is encoded back to UTF-8 and read through a UTF-8 reader.
                    byte[] array = System.Text.Encoding.UTF8.GetBytes(readerString);
                    stream = new MemoryStream(array);
                    output = new StreamReader(stream, System.Text.Encoding.UTF8);
                }
                else
                {
                    output = sr;
                }
            }
            catch (Exception ex)
            {
                output = null;
                _lmLogger.Error(@"Error replaceing names with spaces", ex);
            }

            return output;
        }

        /// <summary>
        /// Produces the raw output for one run. A live server with ServerSideSampling '1' gets one
        /// item from ExecuteLMCommand, while a live server with any other value gets an empty list.
        /// Demo mode reads a file named after the first host and port. Any exception yields a
        /// single item with ExecutionError and no stream.
        /// </summary>
        private IList<LicenseOutput> RunLicenseOutputCommand()
        {
            _lmLogger.InfoFormat("Start RunLicenseOutputCommand for License server: {0}", _configServer.Description);

            IList<LicenseOutput> result = new List<LicenseOutput>();
            // Reset on every run, so a later status update sends no sampling flag unless something
            // sets it again.
            UpdateServerSideSamplingOnStatusUpdate = false;
            try
            {
                // The output type is set to "Raw" on every run.
                _outputType = "Raw";

                if (!_readingDemoData)
                {
                    if (_configServer.ServerSideSampling == '1')
                    {
                        _lmLogger.Info("BravaTia is configured to server-side sampling. Running command line");
                        result = ExecuteLMCommand();

                        // if no output return error code
                        if (result[0].OutputStream == null)
                        {
                            result[0].Result.Key = OutputStateKey.CommandError;
                            result[0].Result.Message =
                                string.Format("Failed to execute status command for server: {0} ", _configServer.Description);
                        }
                    }
                }
                else
                {
                    // Demo mode uses only the first entry of LMHosts.
                    string hostName = _configServer.LMHosts[0].Hostname;
                    int port = _configServer.LMHosts[0].Port;
                    string licFilePathForDebug = $@"C:\temp\{hostName}_{port}.txt";

                    if (File.Exists(licFilePathForDebug))
                    {
                        _lmLogger.Info(
                            $"Reading demo data from license manager.\r\nDemo license file: {licFilePathForDebug}");

                        // FileShare.ReadWrite lets other processes keep writing the demo file
                        // while it is being read.
                        FileStream fileStreamForDebug = new FileStream(licFilePathForDebug, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                        result.Add(new LicenseOutput()
                        {
                            OutputStream = new StreamReader(fileStreamForDebug),
                            ExecutionTime = DateTime.UtcNow
                        });
                    }
                    else
                    {
                        _lmLogger.Error($"Demo test license file: {licFilePathForDebug} does not exist.");
                        // A missing demo file is reported with the Parsing key and a null stream,
                        // not as an exception.
                        result.Add(new LicenseOutput()
                        {
                            ExecutionTime = DateTime.UtcNow,
                            OutputStream = null,
                            Result = new OutputState()
                            {
                                Key = OutputStateKey.Parsing,
                                Message = $"Demo test license file: {licFilePathForDebug} does not exist."
                            }
                        });
                    }                    
                }
            }
            catch (Exception e)
            {
                _lmLogger.Error($"ERROR reading license manager data for server: {_configServer.Description} ", e);
                // The error item carries no output stream, so downstream code sees the same shape
                // as a failed command.
                result.Add(new LicenseOutput()
                {
                    ExecutionTime = DateTime.UtcNow,
                    OutputStream = null,
                    Result = new OutputState()
                    {
                        Key = OutputStateKey.ExecutionError,
                        Message = $"Exception executing status command for server: {_configServer.Description} "
                    }
                });
            }

            _lmLogger.InfoFormat("End RunLicenseOutputCommand for License server: {0}", _configServer.Description);

            return result;
        }

        /// <summary>
        /// The time is taken before the plugin runs, so ExecutionTime marks when the command
        /// started. The single result is returned as a one-element list.
        /// </summary>
        private List<LicenseOutput> ExecuteLMCommand()
        {
            DateTime executionTime = DateTime.UtcNow;

            LicenseOutput result = _lmPlugin.Executer.ExecuteLicenseOutput();

            result.ExecutionTime = executionTime;
            result.ExecutionEnvironment = CommandExecutionEnvironment.License_Server;

            return new List<LicenseOutput>(){result};
        }

        /// <summary>
        /// Saves one analysis: server status, console alerts, audit actions, then opening, updating
        /// and closing sessions and persisting statistics. The order matters, because CloseSessions
        /// reads the previous RecentSuccessfulQueryDateUTC before that field is advanced to
        /// outputExecutionTime near the end.
        /// </summary>
        private void UpdateDataBase(ILicenseManagerAnalysis serverAnalysis, DateTime outputExecutionTime, Dictionary<LogActionType, IList<ILogAction>> allActions, IList<IAuditLogAction> auditActions = null)
        {
            _lmLogger.DebugFormat("Update database {0}", outputExecutionTime);

            try
            {
                //Update server status
                _configServer.Status = serverAnalysis.Header.Status;
                // Unlike HandleSameUsage, this has no fallback to the execution time.
                _configServer.StatusDateUTC = serverAnalysis.Header.RequestTimeUtc;
                _configServer.StatusDescription =
                    serverAnalysis.Header.StatusDescription.Message != null
                    && serverAnalysis.Header.StatusDescription.Message.Length > 255
                        ? serverAnalysis.Header.StatusDescription.Message.Substring(0, 255)
                        : serverAnalysis.Header.StatusDescription.Message;
                LicenseServerRepository lsr = new LicenseServerRepository(_customerName);
                // Down, Invalid, Warning and NotInUse raise a console alert, but only when the
                // status description has text.
                if (serverAnalysis.Header.Status == LicenseManagerStatus.Down || serverAnalysis.Header.Status == LicenseManagerStatus.Invalid || serverAnalysis.Header.Status == LicenseManagerStatus.Warning
                    || serverAnalysis.Header.Status == LicenseManagerStatus.NotInUse)
                {
                    if (!string.IsNullOrEmpty(serverAnalysis.Header.StatusDescription.Message))
                    {
                        ConsoleAlertRepository carepo = new ConsoleAlertRepository(_customerName);
                        ConsoleAlert alert = new ConsoleAlert()
                        {
                            AlertTitle = serverAnalysis.Header.StatusDescription.Message,
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = @"Alert",
                            ParentServer = _configServer,
                            Source = BravaTia.Server.Enums.AlertSource.DataProcessing
                        };
                        carepo.Add(alert);
                    }

                }

                // Each node that is not up gets its own alert, titled "port@server - error".
                if (serverAnalysis.LicenseServerNodes != null)
                {
                    foreach (ILicenseManagerNode node in serverAnalysis.LicenseServerNodes)
                    {
                        if (!node.IsUp)
                        {
                            ConsoleAlertRepository carepo = new ConsoleAlertRepository(_customerName);
                            ConsoleAlert alert = new ConsoleAlert()
                            {
                                AlertTitle = $"{node.Port}@{node.ServerName} - {node.ErrorMessage}",
                                DeliveryTimeUTC = DateTime.UtcNow,
                                Severity = @"Alert",
                                ParentServer = _configServer,
                                Source = BravaTia.Server.Enums.AlertSource.DataProcessing
                            };
                            carepo.Add(alert);
                        }
                    }
                }

                // Each vendor whose status is DOWN gets an alert titled with the vendor's error
                // text.
                if (serverAnalysis.Vendors != null)
                {
                    foreach (IVendorDetails vendor in serverAnalysis.Vendors)
                    {
                        if (vendor.Status == VendorStatus.DOWN)
                        {
                            ConsoleAlertRepository carepo = new ConsoleAlertRepository(_customerName);
                            ConsoleAlert alert = new ConsoleAlert()
                            {
                                AlertTitle = vendor.Error,
                                DeliveryTimeUTC = DateTime.UtcNow,
                                Severity = @"Alert",
                                ParentServer = _configServer
                            };
                            carepo.Add(alert);
                        }
                    }
                }

                // This stays null unless the feature branch below finishes, and UpdateServerStatus
                // then receives null as the fetch time.
                DateTime? lastDbFetchTimeUsingExecutionTime = null;

                //Write audit to database

                UpdateAuditActionsInDataBase(auditActions);

                // These five sets classify the open sessions: newly detected, updated from output,
                // non-existing, reappearing, and the closed sessions derived from them.
                HashSet<LicenseInUseHS> newSessionsDetectedInThisMeasurement = new HashSet<LicenseInUseHS>();

                HashSet<LicenseInUseHS> outputUpdates = new HashSet<LicenseInUseHS>();

                HashSet<LicenseInUseHS> nonExsitingSession = new HashSet<LicenseInUseHS>();

                HashSet<LicenseInUseHS> reappearingSessions = new HashSet<LicenseInUseHS>();

                HashSet<LicenseInUseHS> totalClosedSessions = new HashSet<LicenseInUseHS>();

                // Needs at least one feature and a status other than Invalid or Down. Warning and
                // NotInUse still go on to the comparison.
                if (serverAnalysis != null && serverAnalysis.Features != null && serverAnalysis.Features.Count > 0 &&
                        (serverAnalysis.Header.Status != LicenseManagerStatus.Invalid && serverAnalysis.Header.Status != LicenseManagerStatus.Down))
                {//if the status is not valid we might have problems with the results because the LM server might be down.                 

                    LicenseRepository lr = new LicenseRepository(_customerName);
                    IList<License> licenses = lr.GetActivePerServer(_configServer);
                    //Get The latest features and get all open sessions.

                    LicenseInUseRepository liur = new LicenseInUseRepository(_customerName);
                    // Sessions are sorted by LmStartTime and then materialized before the
                    // dictionary is built from them.
                    IList<LicenseInUseHS> allOpenSessions = liur.GetLicensesInUsePerServer(_configServer, true);
                    // This line forces Linq to get data from the database on "allOpenSessions"                    
                    
                    allOpenSessions = allOpenSessions.OrderBy(liu => liu.LmStartTime).ToList();
                    // HandleLicenseActivity looks up open sessions through this dictionary.
                    LicenceInUseDictionary dictOfOpenLicenses = new LicenceInUseDictionary(allOpenSessions);

                    //Here we check if there is something we need to update
                    if (!CurrentRequest.IsLogsOnly && serverAnalysis.Features != null)
                    {
                        FeatureUsageStatisticsRepository featureUsageStatisticsRepository =
                            new FeatureUsageStatisticsRepository(_customerName);
                        ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);

                        using (new LogStageNamer("ComparingOutputToDB"))
                        {
                            foreach (ILicenseManagerFeature outputFeature in serverAnalysis.Features)
                            {
                                // A feature with an error message is handled by
                                // HandleFeatureError, which can add to the new-session and update
                                // sets. Every other feature goes to HandleLicenseActivity.
                                if (outputFeature.ErrorMessage != null)
                                {
                                    HandleFeatureError(newSessionsDetectedInThisMeasurement, outputUpdates, licenses, allOpenSessions,
                                        consoleAlertRepository, outputFeature);
                                }
                                else // Indifferent to outputFeature.Status being not in use or not
                                {
                                    HandleLicenseActivity(serverAnalysis, outputExecutionTime, outputUpdates, nonExsitingSession, reappearingSessions, licenses, dictOfOpenLicenses, outputFeature);

                                }
                            }
                        }

                    }

                    // Open sessions found in none of the new, updated or non-existing sets are
                    // closed. Reappearing sessions are not excluded here.
                    UsedLicenseIdComparer comparer = new UsedLicenseIdComparer();

                    totalClosedSessions = allOpenSessions
                        .Except(newSessionsDetectedInThisMeasurement, comparer)
                        .Except(outputUpdates, comparer)
                        .Except(nonExsitingSession, comparer)
                        .ToHashSet();

                    // RecentSuccessfulQueryDateUTC still holds the previous query time at this
                    // point, and outputExecutionTime is the current one.
                    CloseSessions(totalClosedSessions, _configServer.RecentSuccessfulQueryDateUTC, outputExecutionTime);

                    //Collect statistics features
                    IList<FeatureUsageStatistics> featStatisticsFromPlugin;
                    IList<FeatureUsageStatistics> featStatisticsToUpdate;
                    // PrepareStatistics fills two lists: the statistics reported by the plugin and
                    // those to update.
                    PrepareStatistics(serverAnalysis, outputExecutionTime,
                        out featStatisticsFromPlugin, out featStatisticsToUpdate);

                    // All five session sets and the parsed actions are bundled into one object.
                    // Complete, Validate and PersistUsage then work on this shared bundle.
                    var sessionsData = new LicenseSessionsData(newSessionsDetectedInThisMeasurement, outputUpdates,
                        nonExsitingSession, reappearingSessions, totalClosedSessions, allActions);

                    // actionsOfTypeUse and commaSplitedCheckoutsDenials were fetched with the executionTime as UTCDate. Move them to use the output time that is stored in the DB.
                    Complete(outputExecutionTime, allActions[LogActionType.Checkout], licenses, sessionsData);

                    // Workstations and users are handled only for sessions that are newly detected
                    // after Complete.
                    HandleWorkstationOfNewSessions(sessionsData.NewSessionsDetected);
                    HandleUsersOfNewSessions(sessionsData.NewSessionsDetected);

                    //Validate amount of actions after fetch.
                    Validate(serverAnalysis, outputExecutionTime, licenses, featStatisticsToUpdate, sessionsData);
                    
                    // Validate has run by this point, and an exception from it skips persistence
                    // and the date update.
                    _lmLogger.DebugFormat("Go to update Execution time to {0}", outputExecutionTime.ToString());
                    // The in-memory successful query date is advanced only after PersistUsage
                    // returns, so an exception leaves it at its earlier value.
                    PersistUsage(serverAnalysis, outputExecutionTime, sessionsData, featStatisticsFromPlugin, licenses);                    
                    _configServer.RecentSuccessfulQueryDateUTC = outputExecutionTime;
                    lastDbFetchTimeUsingExecutionTime = _configServer.RecentSuccessfulQueryDateUTC;
                }
                else
                {
                    // Unmanaged servers take this branch without an error log or
                    // HandleEndTimeCandidate.
                    if (ConfigServer.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                    {
                        _lmLogger.ErrorFormat(
                            "Could not get server analysis for server: {0}, or feature count is 0 , or server status is UNKNOWN. ", _configServer.Description);
                        HandleEndTimeCandidate();
                    }
                }

                // Status is saved in both branches, but not when an exception has been thrown
                // above.
                lsr.UpdateServerStatus(_configServer.Status, _configServer.StatusDateUTC, _configServer.StatusDescription, _configServer.ID, lastDbFetchTimeUsingExecutionTime, (UpdateServerSideSamplingOnStatusUpdate ? _configServer.ServerSideSampling : (char?) null));
            }
            catch (QuantitiesValidationException quantEx)
            {
                // A quantity validation failure is logged and the plugin's pre-analysis is reset,
                // without raising an incident.
                _lmLogger.Error("Error updating '" + _customerName + "' DB with licenses", quantEx);
                _lmPlugin.Analyzer.ResetPreAnalyze();
            }
            catch (Exception e)
            {
                _lmLogger.Error("Error updating '" + _customerName + "' DB with licenses", e);
                // Resetting the pre-analysis after any failure means the plugin's saved
                // pre-analysis state is discarded before the next run.
                _lmPlugin.Analyzer.ResetPreAnalyze();

                // Any other failure also records an incident, with the analysis attached, on the
                // current request's error collector.
                Incident incident = new Incident(ErrorType.UpdateDatabase,
                    "Update Database failure",
                    e);
                incident.Add("LicenseManagerAnalysis", serverAnalysis);
                CurrentRequest.ErrorDataCollector.AddIncident(incident);
            }
        }
    }
}
