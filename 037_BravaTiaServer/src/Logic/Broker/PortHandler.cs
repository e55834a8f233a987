/*
 * Handles broker messages for one license manager host and port on behalf of a parent LMHandler,
 * which owns several such handlers and picks one of them as master. Raw text enters ProcessMsg, is
 * parsed into a typed message in the license server's time zone, and HandlePortMessage passes it
 * to a processor for its type; that processor returns an XML reply for the broker, empty when
 * there is nothing to report. License output from composite and data-inquiry messages, and the
 * synthetic error output built by CheckProcessNoMsg, all go through ProcessLicenseOutput. That
 * method decides whether to analyze the output or only read its status, records the port status
 * and updates the no-message state. Options files and denials are stored through repositories,
 * license files go to the parent, and logs-uploader messages pause and resume data completion
 * through two timers.
 */
#region Usings

using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Alerts;
using BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Server.Logic.Offline;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

using static BravaTia.Server.Utils.ServerTools;

#endregion

namespace BravaTia.Server.Logic.Broker
{
    /// <summary>
    /// Holds the per-port state: master eligibility through the parent, the no-message tracking,
    /// and the logs-uploader timers. Most incoming messages are acted on only while this handler is
    /// the parent's MasterPortHandler.
    /// </summary>
    public class PortHandler
    {
        /// <summary>
        /// Starts as BelowThreshold in the constructor and is overwritten with the header status
        /// each time ProcessLicenseOutput runs, whether the output was analyzed or only had its
        /// status read.
        /// </summary>
        internal LicenseManagerStatus LastStatus { get; set; }

        /// <summary>
        /// Copied from the LMHost at construction; used in log lines, timer thread names and the
        /// data completion status reply.
        /// </summary>
        private string _host;
        /// <summary>
        /// The port number as a string, so it can go straight into log text and the XML reply built
        /// by XMLBuilder.
        /// </summary>
        private string _port;
        /// <summary>
        /// Reassigned from the sending customer of every port message and denial message. The
        /// repositories, alerts and CustomerMapper lookups below are all keyed by whatever value it
        /// holds at that moment.
        /// </summary>
        private string _customerName;

        /// <summary>
        /// Cancelled by Stop.
        /// </summary>
        private readonly CancellationTokenSource _handleMessageCancelToken = new CancellationTokenSource();

        /// <summary>
        /// Data completion timer. The logs-uploader messages switch it off while an upload runs and
        /// back on when the upload ends or its keep-alives stop arriving.
        /// </summary>
        private Timer _completionTimer;
        /// <summary>
        /// Set by Stop. The keep-alive callback checks it so that a tick already running or queued
        /// cannot re-enable either timer after shutdown.
        /// </summary>
        private bool _shouldStop;

        private readonly ILog _lmLogger;

        private DateTime? _debugLogRestartTime;

        /// <summary>
        /// The host and port this handler serves. HandlePortMessage drops any message whose sending
        /// host and port do not match it.
        /// </summary>
        private readonly LMHost _lmhost;
        /// <summary>
        /// Resolved from the license server's time zone id. It turns the LM server local times
        /// carried in messages into UTC.
        /// </summary>
        private readonly TimeZoneInfo _timeZone;

        /// <summary>
        /// Taken from the parent. Its Config decides master-only analysis and partial vendor names,
        /// and its Analyzer parses denial output.
        /// </summary>
        private readonly ILicenseManagerPlugin _plugin;

        /// <summary>
        /// UTC time of the last logs-uploader start or keep-alive message. Null means no upload is
        /// being tracked.
        /// </summary>
        private DateTime? _logsUploadingKeepAliveTime;
        /// <summary>
        /// Created on the first uploader start message and reused after that. It runs as a chain of
        /// single ticks because each tick disables it and re-enables it only while the upload still
        /// looks alive.
        /// </summary>
        private Timer _logsUploaderKeepaliveTimer;
        /// <summary>
        /// Timer period in seconds. Ten periods make the silence limit: with 60, the timer ticks
        /// every 60,000 ms and an upload is presumed dead after 600 s without a keep-alive.
        /// </summary>
        private int _secondsToLogsUploaderKeepAlive = 60;

        /// <summary>
        /// Records whether recent output arrived. Other port handlers read the master's instance to
        /// decide whether to take over mastership.
        /// </summary>
        private readonly NoMessageState _noMessageState = new NoMessageState();

        /// <summary>
        /// While true, ProcessLogsUploaderStartMessage refuses uploads and leaves data completion
        /// running.
        /// </summary>
        private bool _inDataCompletionRetrievalStage;

        /// <summary>
        /// Parent handler that owns master selection, server-side sampling and the actual license
        /// output analysis.
        /// </summary>
        private readonly LMHandler _parentLmHandler;

        /// <summary>
        /// Caches host, port, time zone, plugin and logger from the parent and the LMHost.
        /// FindSystemTimeZoneById throws if the server's time zone id is not known on this machine,
        /// so construction fails for such a server.
        /// </summary>
        internal PortHandler(LMHandler parentLMHandler, string custName, LMHost lmhost)
        {
            _host = lmhost.Hostname;
            _port = lmhost.Port.ToString();
            _customerName = custName;
            _parentLmHandler = parentLMHandler;
            _lmhost = lmhost;
            // Looked up once here. Every later local-to-UTC conversion in this class depends on
            // this value.
            _timeZone = TimeZoneInfo.FindSystemTimeZoneById(_lmhost.LicServer.TimeZone);
            _plugin = _parentLmHandler.Plugin;
            _lmLogger = _parentLmHandler.GetLMLogger();
            LastStatus = LicenseManagerStatus.BelowThreshold;
        }

        /// <summary>
        /// Entry point for one raw broker message; returns the XML reply text. Parsing and handling
        /// errors are logged with the full message and turned into an error reply, so nothing
        /// propagates to the caller.
        /// </summary>
        public string ProcessMsg(string msg)
        {
            string analyzedResult = "";
            try
            {
                BrokerMessageAnalyzer analyzer = new BrokerMessageAnalyzer(msg);
                // The time zone is passed so the analyzer can read times sent in the LM server's
                // local time.
                BaseBrokerMessage analyzedMessage = analyzer.Analyze(_timeZone);
                // Only port messages are handled here. Any other parsed type is logged and gets an
                // empty reply.
                if (analyzedMessage is BaseBrokerPortMessage)
                {
                    analyzedResult = HandlePortMessage((BaseBrokerPortMessage)analyzedMessage);
                }
                else
                {
                    _lmLogger.ErrorFormatEx($"The following message of type: {analyzedMessage} is not a broker port message and will not be analyzed:\r\n{msg}");
                }

            }
            catch (Exception e)
            {
                // Built from the exception text, so the broker sees why the message failed.
                analyzedResult = XMLBuilder.BuildErrorMessage("Error processing port message. " + e.Message);
                _lmLogger.Error(string.Format("Error processing port message:\r\n{0}", msg), e);
            }
            return analyzedResult;
        }

        /// <summary>
        /// Meant to be called periodically. Only the master reacts, and only when the no-message
        /// state says handling is due. It then feeds a synthetic error output with no stream
        /// through ProcessLicenseOutput, so the port status still gets recorded.
        /// </summary>
        public void CheckProcessNoMsg()
        {
            if ((_parentLmHandler.MasterPortHandler == this)
                && (_noMessageState.IsNoMessageHandlingRequired()))
            {
                _lmLogger.InfoFormat("No output found in DB at UTC time: {0}", DateTime.UtcNow);
                var lo = new LicenseOutput();
                // Marked as server-executed output with the current UTC time and this handler's
                // host and port, so ProcessPortStatus stores it against the same LMHost as real
                // output.
                lo.ExecutionEnvironment = CommandExecutionEnvironment.Server;
                // A null stream makes ProcessLicenseOutput call NoMessageHandled instead of
                // MessageHandled.
                lo.OutputStream = null;
                lo.Result.Key = OutputStateKey.Error;
                lo.Result.Message = string.Format("No license output was received from BravaTia Broker for server: {0} ", _parentLmHandler.ConfigServer.Description);
                lo.ExecutionTime = DateTime.UtcNow;
                lo.Host = _host;
                lo.Port = _port;
                // Passed as offline, so ProcessPortStatus stamps OfflineHandledTimeUTC on the
                // status row.
                ProcessLicenseOutput(lo, true);
            }
        }

        /// <summary>
        /// Routes a parsed port message to its processor and returns that processor's reply.
        /// Messages addressed to another host or port fall through and get an empty reply. The port
        /// comparison goes through Convert.ToInt32, which throws on a non-numeric SendingPort;
        /// ProcessMsg catches that.
        /// </summary>
        public string HandlePortMessage(BaseBrokerPortMessage message)
        {
            string retMsg = "";

            // Updated before the host and port check, so even a message that is then ignored
            // changes the customer used by later repository calls.
            _customerName = message.SendingCustomer;

            if ((_lmhost != null) &&
                ((_lmhost.Port == Convert.ToInt32(message.SendingPort)) &&
                 (_lmhost.Hostname.Equals(message.SendingHost, StringComparison.OrdinalIgnoreCase))))
            {
                switch (message)
                {
                    // Port status and log reader messages are acknowledged with an empty reply and
                    // no further processing.
                    case PortStatusMessage _:
                        retMsg = "";
                        break;
                    case LogReaderMessage logReaderMessage:
                        if (logReaderMessage.LogType == LogReaderType.Debug)
                        {
                            // The LogStageNamer scopes in this switch label log output with a
                            // stage name for the duration of the call inside them.
                            using (new LogStageNamer("AuditMessage"))
                            {
                                retMsg = "";
                            }
                        }

                        else
                        {
                            retMsg = "";
                        }
                        break;
                    case CompositeLogLicenseDataReaderMessage compositeRead:
                        // Composite messages carry either license output, which is analyzed with
                        // its logs and status, or logs alone, which are handed to the parent
                        // without analysis.
                        if (compositeRead.LicenseOutput != null)
                        {
                            retMsg = ProcessCompositeLicenseOutputMessage(compositeRead);
                        }
                        else
                        {
                            retMsg = ProcessLogsOnlyMessage(compositeRead);
                        }
                        break;
                    case ExternalCommandMessage externCommandMessage:
                        // External commands other than data inquiry and denial are not handled,
                        // and their reply stays empty.
                        switch (externCommandMessage.CommandKey)
                        {
                            case BrokerCommands.data_inquiry:
                                {
                                    using (new LogStageNamer("DataInquiry"))
                                    {
                                        retMsg = ProceesDataInquiryMessage(externCommandMessage);
                                    }
                                }
                                break;
                            case BrokerCommands.denial:
                                // Denials get no reply text; retMsg stays empty.
                                HandleDenialMessage(externCommandMessage);
                                break;
                        }

                        break;
                    case LicenseFilesUpdateMessage licenseFilesMessage:
                        using (new LogStageNamer("LicenseFile"))
                        {
                            retMsg = ProcessLicenseFilesMessage(licenseFilesMessage);
                        }
                        break;
                    case OptionFileReaderMessage optFileReaderMessage:
                        using (new LogStageNamer("OptionsFile"))
                        {
                            // Option file reader messages feed the options file synchronization in
                            // ProcessVendorCyclerMessage.
                            retMsg = ProcessVendorCyclerMessage(optFileReaderMessage);
                        }
                        break;
                    case BrokerCommandResultMessage brokerCommandResultMessage:
                        using (new LogStageNamer("BrokerCommandResultMessage"))
                        {
                            retMsg = ProcessCommandExecResultMessage(brokerCommandResultMessage);
                        }
                        break;
                    case LogsUploaderStart logsUploaderStartMessage:
                        // The three logs-uploader messages pause, end and keep alive an upload.
                        // They share _completionTimer and the keep-alive timestamp.
                        retMsg = ProcessLogsUploaderStartMessage(logsUploaderStartMessage);
                        break;
                    case LogsUploaderEnd logsUploaderEndMessage:
                        retMsg = ProcessLogsUploaderEndMessage(logsUploaderEndMessage);
                        break;
                    case LogsUploaderKeepAlive logsUploaderKeepAliveMessage:
                        retMsg = ProcessLogsUploaderKeepaliveMessage(logsUploaderKeepAliveMessage);
                        break;
                    default:
                        _lmLogger.ErrorFormat("PortHandler Can not handle this message {0}", message.GetType().Name);
                        break;
                }
            }
            return retMsg;
        }

        /// <summary>
        /// Wraps a logs-only composite message as LogsOnlyData for this LMHost and passes it to the
        /// parent. It counts as received output for the no-message state, and any exception becomes
        /// an error reply.
        /// </summary>
        private string ProcessLogsOnlyMessage(CompositeLogLicenseDataReaderMessage message)
        {
            string result = "";
            try
            {
                LogsOnlyData logsOnlyData = new LogsOnlyData();
                logsOnlyData.Init(message, _lmhost.ID);
                _parentLmHandler.ProcessLogsOnly(logsOnlyData);
                // Runs only after the parent accepted the logs, so a failure does not reset the
                // no-message tracking.
                _noMessageState.MessageHandled();
            }
            catch (Exception ex)
            {
                result = XMLBuilder.BuildErrorMessage(ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Records a broker's result for a previously issued command and raises a console alert. If
        /// the stored command is already UNKNOWN, it treated as timed out, and the late result is
        /// ignored and reported instead of stored. Exceptions, including a status that does not
        /// parse, are logged and answered with an error reply naming the command id and status.
        /// </summary>
        private string ProcessCommandExecResultMessage(BrokerCommandResultMessage commandResultMessage)
        {
            var result = string.Empty;
            _lmLogger.InfoFormatEx($"New commandResultMessage for commandId {commandResultMessage.CommandId} Result: {commandResultMessage.Status}");
            try
            {
                BrokerLmCommandsRepository BrokerLMCommandRepository = new BrokerLmCommandsRepository(commandResultMessage.SendingCustomer);
                BrokerLmCommands exisitngBrokerLmCommand = BrokerLMCommandRepository.GetById(commandResultMessage.CommandId);
                // UNKNOWN in the stored row marks a command that timed out; every other stored
                // result may still be overwritten.
                if (exisitngBrokerLmCommand.ExecutionResult != BrokerCommandExecutionStatus.UNKNOWN)
                {
                    // Enum.Parse throws for a status string that matches no member; the catch
                    // below turns that into the error reply.
                    var cmdResult = (BrokerCommandExecutionStatus)Enum.Parse(typeof(BrokerCommandExecutionStatus), commandResultMessage.Status);
                    BrokerLMCommandRepository.UpdateCommandStatus(commandResultMessage.CommandId, cmdResult);

                    // Statuses other than ERROR, UNKNOWN and OK are stored without raising any
                    // alert.
                    if (cmdResult == BrokerCommandExecutionStatus.ERROR || cmdResult == BrokerCommandExecutionStatus.UNKNOWN || cmdResult == BrokerCommandExecutionStatus.OK)
                    {
                        string alertDescription = null;
                        AlertSeverity alertSeverity;

                        // ERROR and UNKNOWN both become an Alert-severity failure; OK becomes a
                        // Notice.
                        if (cmdResult == BrokerCommandExecutionStatus.ERROR || cmdResult == BrokerCommandExecutionStatus.UNKNOWN)
                        {
                            alertDescription = "Host: " + commandResultMessage.SendingHost + ", Broker failed to execute command: " + exisitngBrokerLmCommand.Command.ToString() + ", error: " + commandResultMessage.Message;
                            alertSeverity = AlertSeverity.Alert;
                            _lmLogger.Error(alertDescription);
                        }
                        else //OK
                        {
                            alertDescription = "Host: " + commandResultMessage.SendingHost + ", Broker command executed successfully: " + exisitngBrokerLmCommand.Command.ToString();
                            alertSeverity = AlertSeverity.Notice;
                            _lmLogger.Info(alertDescription);
                        }

                        string commandData = null;
                        // The alert's second text explains the command's data, and is left null
                        // when the command had none.
                        if (!exisitngBrokerLmCommand.CommandData.IsNullOrEmpty())
                        {
                            // For fetch_file the stored CommandData is already the local
                            // destination path, so it is shown as it is.
                            if (exisitngBrokerLmCommand.Command == BrokerCommands.fetch_file)
                            {
                                commandData = "The file path on BravaTia Server machine: " + exisitngBrokerLmCommand.CommandData;
                            }
                            else
                            {
                                string lineData = exisitngBrokerLmCommand.GetData();
                                if (exisitngBrokerLmCommand.Command == BrokerCommands.upload_license_file_reread || exisitngBrokerLmCommand.Command == BrokerCommands.upload_license_file_restart)
                                {
                                    // Keeps the license file path up to the first colon at index 2
                                    // or later, which skips a drive-letter colon. For example,
                                    // "C:\lic\a.lic:rest" has its colon search start at index 2,
                                    // finds index 12, and yields "C:\lic\a.lic".
                                    commandData = "The file path on LM server machine: " + lineData.Substring(0, lineData.Trim().IndexOf(':', 2));
                                }
                                else
                                {
                                    // Other commands show their data and request time, or only the
                                    // request time when the data is blank.
                                    commandData = !lineData.IsNullOrWhiteSpace() ? string.Format("Command data: [{0}]. Broker request time: {1} (UTC)", lineData, exisitngBrokerLmCommand.RequestTime)
                                    : string.Format("Broker request time: {0} (UTC)", exisitngBrokerLmCommand.RequestTime);
                                }
                            }
                        }
                        ConsoleAlertHelper.AddConsoleAlert(_parentLmHandler?.ConfigServer
                            , alertDescription
                            , commandData
                            , alertSeverity
                            , AlertSource.Broker
                            , commandResultMessage.SendingCustomer);
                    }
                }
                else
                {
                    // Late result for a timed-out command: the stored UNKNOWN is left as it is and
                    // only an alert records what arrived.
                    var description = string.Format("Host: {0}, Broker command {1} executed with result: {2}, but command timed out and result was alredy set to: {3}. Result will be ignored", commandResultMessage.SendingHost, exisitngBrokerLmCommand.Command, commandResultMessage.Status, exisitngBrokerLmCommand.ExecutionResult);
                    var source = string.Format("BravaTia Server request command on (UTC time): {0}", exisitngBrokerLmCommand.RequestTime);
                    ConsoleAlertHelper.AddConsoleAlert(_parentLmHandler?.ConfigServer, description, source, AlertSeverity.Alert, AlertSource.Broker, commandResultMessage.SendingCustomer);
                }
            }
            catch (Exception ex)
            {
                _lmLogger.Error("Failed to Process Command Exec Result Message ", ex);
                result = XMLBuilder.BuildErrorMessage(string.Format("Failed to Process Command Exec Result Message for command {0} with status {1}", commandResultMessage.CommandId, commandResultMessage.Status));
            }
            return result;
        }

        /// <summary>
        /// Stores the header status for this LMHost as its single port status row, adding it the
        /// first time and updating it after that. Returns an empty string on success and an error
        /// reply if the database work throws.
        /// </summary>
        private string ProcessPortStatus(ILicenseManagerHeader header, DateTime ExecutionTimeUtc, bool isOffline, string host, string port)
        {
            var result = string.Empty;
            try
            {
                // Add/Update port status in DB
                var status = new BrokerLmPortStatus();
                status.ParentHost = _lmhost;
                status.Status = header.Status;
                // Stored as a fixed 60 whatever the broker's interval.
                status.SampleInterval = 60;
                // The execution time of the output, already in UTC, not the time this row is
                // written.
                status.SendTimeUtc = ExecutionTimeUtc;
                status.VendorStatusMessage = null;
                // Offline messages and the synthetic no-message output also record when they were
                // handled.
                if (isOffline)
                {
                    status.OfflineHandledTimeUTC = DateTime.UtcNow;
                }

                BrokerLmPortStatusRepository brokerLmPortStatusRepo = new BrokerLmPortStatusRepository(_customerName);

                // The row is looked up by LMHost, so each host and port keeps exactly one status
                // row that is overwritten on later samples.
                var oldStatus = brokerLmPortStatusRepo.GetByHost(_lmhost);
                if (oldStatus == null)
                {
                    _lmLogger.Info(string.Format("Unknown port: {0}@{1}. Adding new", port, host));
                    brokerLmPortStatusRepo.Add(status);
                }
                else
                {
                    brokerLmPortStatusRepo.Update(oldStatus, status);
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error processing port status for port [{0}] on host [{1}]", port, host);

                _lmLogger.Error(errMsg, ex);

                // On this path result is still empty, so the error reply is always built here.
                if (string.IsNullOrWhiteSpace(result))
                {
                    result = XMLBuilder.BuildErrorMessage(errMsg);
                }
            }
            // Logged on both outcomes; an empty value means the status was stored.
            _lmLogger.InfoFormat("PortStatus resultXml to broker is:{0}", result);
            return result;
        }

        /// <summary>
        /// Keeps the stored options file of this server and vendor in step with the broker's CRC
        /// report. It can reset, create, apply, flag or refresh that file. The guards run in order:
        /// live monitoring version, no successful sample yet, unknown host, and not the master.
        /// Only the no-sample guard replies with an error; every other path returns an empty
        /// string.
        /// </summary>
        private string ProcessVendorCyclerMessage(OptionFileReaderMessage optFileReaderMessage)
        {
            // options file management not supported in live monitoring version

            if (IsLiveMonitoringVersion())
            {
                _lmLogger.Info("LiveMonitoringVersion - options file message will be ignored");
                return string.Empty;
            }

            // Options files are rejected until the server has been sampled successfully at least
            // once. The sender gets an error reply and an options-file alert is raised.
            var isThereAnyRecentSuccessfulQuery = _parentLmHandler.ConfigServer.RecentSuccessfulQueryDateUTC.HasValue;
            if (!isThereAnyRecentSuccessfulQuery)
            {
                string msg = "Options file can't be read until server is sampled at least one time. server:" + _parentLmHandler.ConfigServer.Description;
                string resultMsg = XMLBuilder.BuildErrorMessage(msg);
                ConsoleAlertHelper.AddConsoleAlert(_parentLmHandler.ConfigServer, "Reject options file", msg, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
                return resultMsg;
            }

            _lmLogger.InfoFormat("Option File. Path: {0}. Description: {1}. Server Local time: {2}. Server: {3}. Port: {4}. Vendor: {5}.  Read interval: {6}. CRC checksum status: {7}. CRC: {8}"
                , optFileReaderMessage.OptionFilePath
                , optFileReaderMessage.OptionFileDescription
                , optFileReaderMessage.LmServerMessageLocalTime.ToString("G")
                , optFileReaderMessage.SendingHost
                , optFileReaderMessage.SendingPort
                , optFileReaderMessage.Vendor
                , optFileReaderMessage.ReadInterval.ToString()
                , optFileReaderMessage.CrcStatus
                , optFileReaderMessage.Crc
                );

            if (_lmhost == null)
            {
                _lmLogger.ErrorFormat("Unknown server/port: {0}/{1}. Option file: {2} will not be processed", optFileReaderMessage.SendingHost, optFileReaderMessage.SendingPort, optFileReaderMessage.OptionFilePath);
                return string.Empty;
            }

            // Only the master port writes options file state, so several ports of one server do
            // not apply the same file twice.
            if (_parentLmHandler.MasterPortHandler != this)
            {
                _lmLogger.DebugFormat("Host: {0}@{1} is not the current master, Option file message will not be processed", optFileReaderMessage.SendingPort, optFileReaderMessage.SendingHost);
                return string.Empty;
            }


            OptionFileRepository optRepository = new OptionFileRepository(_customerName);
            // Looked up per license server and vendor, not per port.
            OptionFile optionFile = optRepository.GetByServerVendor(_lmhost.LicServer, optFileReaderMessage.Vendor, true);


            if (optionFile == null)  // options file does not exist
            {
                // "same" means the broker's CRC did not change, so it will not resend the text. A
                // reset is queued to every host of the server so that the full file comes back.
                if (optFileReaderMessage.CrcStatus == "same")
                {
                    _lmLogger.Info("Need to inform the broker to reset the options file, since options file does not exist in BravaTia , but crc did not change in broker (\"same\") ");
                    foreach (LMHost host in _lmhost.LicServer.LMHosts)
                    {
                        BrokerLmCommands command = new BrokerLmCommands
                        {
                            RequestTime = DateTime.UtcNow,
                            ParentHost = host,
                            Command = BrokerCommands.reset_option_file,
                            Vendor = optFileReaderMessage.Vendor,
                            ExecutionResult = BrokerCommandExecutionStatus.NEW
                        };
                        // The placeholder arguments only give the command valid data; the reset
                        // itself uses the file path and vendor.
                        command.CreateSingleCommandData(optFileReaderMessage.OptionFilePath, "", "", "", CheckoutPolicy.PermitHold); //something valid must be at command data
                        CustomerMapper.Map[_customerName].BrokersMgr.AddBrokerCommand(command);
                        _lmLogger.DebugFormat("reset option file command added to host\\port [{0}]\\[{1}] for vendor [{2}] file [{3}]", host.Hostname, host.Port, optFileReaderMessage.Vendor, optFileReaderMessage.OptionFilePath);
                    }
                }
                else if (optFileReaderMessage.Crc == "-1" || optFileReaderMessage.CrcStatus == "error")
                {
                    string desc = "Options file configuration problem on host\\port [" + optFileReaderMessage.SendingHost + "]\\[" + optFileReaderMessage.SendingPort + "] for vendor [" + optFileReaderMessage.Vendor + "]";
                    string source = "The file [" + optFileReaderMessage.OptionFilePath + "] is missing or improperly configured.";
                    _lmLogger.Error(desc);
                    ConsoleAlertHelper.AddConsoleAlert(_parentLmHandler.ConfigServer, desc, source, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
                }
                else
                {
                    // First sight of the file with readable content: it is saved, then parsed and
                    // applied.
                    _lmLogger.Info("Options file does not exist. Adding new");
                    optionFile = new OptionFile();
                    optionFile.Init(optFileReaderMessage, _timeZone);
                    optionFile.ParentServer = _lmhost.LicServer;
                    optRepository.Add(optionFile);
                    ApplyOptionsFile(optFileReaderMessage, optionFile);
                }
            }

            else
            {
                // A stored CRC of "-1", or a non-zero CRC with no stored text, leaves too little
                // to compare. The stored file and its previous results are removed and a reset is
                // queued to every host, so the broker sends it again as new.
                if (optionFile.Crc == "-1" || (optionFile.Crc != "0" && string.IsNullOrEmpty(optionFile.FileText)))
                {
                    _lmLogger.InfoFormat("BravaTia Server doesn't have enough information about the existing Options File (either crc or text is missing). Sending a reset message to broker");
                    OptRepository.CleanPrevOptionFileResults(optionFile, true, _customerName);
                    optRepository.Remove(optionFile);
                    foreach (LMHost host in optionFile.ParentServer.LMHosts)
                    {
                        BrokerLmCommands command = new BrokerLmCommands
                        {
                            RequestTime = DateTime.UtcNow,
                            ParentHost = host,
                            Command = BrokerCommands.reset_option_file,
                            Vendor = optionFile.Vendor,
                            ExecutionResult = BrokerCommandExecutionStatus.NEW
                        };
                        command.CreateSingleCommandData(optionFile.FilePath, "", "", "", CheckoutPolicy.PermitHold); //something valid must be at command data
                        CustomerMapper.Map[_customerName].BrokersMgr.AddBrokerCommand(command);
                        _lmLogger.DebugFormat("reset options file command added to host\\port [{0}]\\[{1}] for vendor [{2}] file [{3}]", host.Hostname, host.Port, optionFile.Vendor, optionFile.FilePath);
                    }
                }
                else
                {
                    // The check time is set on the tracked object before the branches below, so
                    // both update calls persist it.
                    optionFile.CrcCheckTimeUTC = TimeZoneInfo.ConvertTimeToUtc(optFileReaderMessage.LmServerMessageLocalTime, _timeZone);

                    // The broker's text is applied when the broker says "override", or when the
                    // file is not managed here ('0') and a new, different CRC arrives.
                    if (optFileReaderMessage.CrcStatus == "override" ||
                        (optionFile.OverrideOnLicenseServer == '0' && optFileReaderMessage.CrcStatus == "new" && optFileReaderMessage.Crc != optionFile.Crc))
                    {
                        ApplyOptionsFile(optFileReaderMessage, optionFile);
                    }
                    else if (optionFile.OverrideOnLicenseServer == '1' && optFileReaderMessage.Crc != optionFile.Crc)
                    {
                        _lmLogger.ErrorFormat("Options File on BravaTia server: [{0}] host: [{1}] port: [{2}] is different on LICENSE SERVER MACHINE. BravaTia Server is configured to manage Options file!"
                            , _lmhost.LicServer.Description
                            , _lmhost.Hostname
                            , _lmhost.Port
                            );
                        optRepository.Update(optionFile);

                        string description = string.Format(
                            "<b>Background</b>:\r\n<br>BravaTia relies on the FlexLM Options file to associate licensed application usage with license pools.\r\n<br>BravaTia was configured to edit the Options file \"{0}\".\r\n<br>\r\n<br><b>Problem</b>:\r\n<br>BravaTia has detected that this options file on the license manager is different than the options file known by BravaTia server.\r\n<br>\r\n<br><b>Solution</b>:\r\n<br>In order to resume usage association to license pools, we recommend either one of these two options:\r\n<br>1. Reload the Options file information by clicking:\r\n<br>Start -> Administration -> Select Options file \"{0}\" -> Delete\r\n<br>2. Override the external changes that were made to \"{0}\":\r\n<br>Start -> Options files -> Opt file management -> Deploy.",
                            optionFile.Description);

                        ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);

                        // Added or updated as a system alert of type OptionsFileUpdatedIllegally.
                        // ApplyOptionsFile resets alerts of that type after a later successful
                        // apply.
                        consoleAlertRepository.AddOrUpdateSystemAlert(new ConsoleAlert
                        {
                            Description = description,
                            Severity = AlertSeverity.System.ToString(),
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Source = AlertSource.OptionsFile,
                            MessageType = ConsoleAlertMessageType.OptionsFileUpdatedIllegally
                        });
                    }
                    else
                    {
                        // Same content: only the path and description are refreshed, together with
                        // the check time set above.
                        if (optionFile.FilePath != optFileReaderMessage.OptionFilePath) //file path was updated
                        {
                            optionFile.FilePath = optFileReaderMessage.OptionFilePath;
                        }

                        if (optionFile.Description != optFileReaderMessage.OptionFileDescription) //file description was updated
                        {
                            optionFile.Description = optFileReaderMessage.OptionFileDescription;
                        }

                        optRepository.Update(optionFile);
                    }
                }

            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the broker's options file text into the given stored file. On success it records
        /// the read time in UTC, the text and the CRC, and clears the illegal-update system alert.
        /// A false result is only logged, and an exception raises an options-file alert without
        /// rethrowing.
        /// </summary>
        private void ApplyOptionsFile(OptionFileReaderMessage optFileReaderMessage, OptionFile optionsFile)
        {
            try
            {
                OptionFileHandler optFileHandler = new OptionFileHandler(_customerName, _lmLogger);

                if (optFileHandler.ReadOptionFile(optFileReaderMessage.Data, optionsFile, _parentLmHandler.ConfigServer))
                {
                    OptionFileRepository optRepository = new OptionFileRepository(_customerName);
                    // Runs only after ReadOptionFile returned true, so a failed parse leaves the
                    // last successful text and CRC in place.
                    optRepository.UpdateSuccessRead(optionsFile.ID, TimeZoneInfo.ConvertTimeToUtc(optFileReaderMessage.LmServerMessageLocalTime, _timeZone), optFileReaderMessage.Data, optFileReaderMessage.Crc);

                    ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                    // the job of following method is to reset system alert with the following message type ONLY if both conditions exist
                    // - Alert is not relevamt since opt was overrided:  which means that we set override option in option file mamagmant and we apply it
                    // - Alert is relevamt since opt was changed (which means that we set override option in option file mamagmant and we don't apply it) and we apply it
                    // we don't string on AlertSource since this method is responisble to handle the old values also (not only russiam default - AlertSource.OptionsFile
                    consoleAlertRepository.ResetSystemAlertByMessageType(ConsoleAlertMessageType.OptionsFileUpdatedIllegally, AlertSource.Internal);
                }
                else
                {
                    _lmLogger.Error("ReadOptionFile returned false => failed");
                }
            }
            catch (Exception ex)
            {

                var message = string.Format("Failed to apply options file message to options file:{0}, {1}",
                    optionsFile.ID, optionsFile.Description);
                _lmLogger.Error(message, ex);
                ConsoleAlertHelper.AddConsoleAlert(optionsFile?.ParentServer, message, null, AlertSeverity.Alert, AlertSource.OptionsFile, _customerName);
            }
        }

        /// <summary>
        /// Turns a composite message with license output into a CompositeLicenseOutput and sends it
        /// through ProcessLicenseOutput. Offline messages are dropped in the live monitoring
        /// version. Server-side sampling is stopped before processing, because the broker is now
        /// supplying output for this server.
        /// </summary>
        private string ProcessCompositeLicenseOutputMessage(CompositeLogLicenseDataReaderMessage compositeLogLicenseDataReaderMessage)
        {


            _lmLogger.InfoFormat("composite license output from broker:{0}@{1}, msgid:{2}, LM Time:{3}, Culture Info: [{7}]\r\nlicense output:---------------------------------------------------------\r\n{4} \r\nlogs:-------------------------------------------------------------------\r\n{5}\r\nstatus:-----------------------------------------------------------------\r\n{6}\r\n"
                , compositeLogLicenseDataReaderMessage.SendingPort
                , compositeLogLicenseDataReaderMessage.SendingHost
                , compositeLogLicenseDataReaderMessage.MsgId
                , compositeLogLicenseDataReaderMessage.LmServerMessageLocalTime
                , compositeLogLicenseDataReaderMessage.LicenseOutput.Data
                , string.Join(Environment.NewLine, compositeLogLicenseDataReaderMessage.LogFiles.LogsParts.Select(l =>
                {
                    // Log parts without data parts add an empty line to the logged text.
                    if (l.DataParts != null)
                        return string.Join(Environment.NewLine, (string.Join(Environment.NewLine, (l.DataParts.Select(dp => string.Join(Environment.NewLine, dp.Data))))));
                    else
                        return "";
                }
                ))
                , compositeLogLicenseDataReaderMessage.PortStatus.Data
                , compositeLogLicenseDataReaderMessage.CultureInfo
            );

            // Not supported in LiveMonitoringVersion - offline messages will be ignored
            if (IsLiveMonitoringVersion() && compositeLogLicenseDataReaderMessage.Offline)
            {
                _lmLogger.Info("LiveMonitoringVersion - Offline composite message will be ignored");
                return "";
            }

            // Stop server-side sampling
            if (_parentLmHandler != null)
            {
                _parentLmHandler.StopServerSideSampling();
            }

            CompositeLicenseOutput licenseOutput = new CompositeLicenseOutput();
            MemoryStream stream = null;
            // Null output text leaves OutputStream null, which ProcessLicenseOutput treats as a
            // port that delivered no output.
            if (compositeLogLicenseDataReaderMessage.LicenseOutput.Data != null)
            {
                // The text is re-encoded as UTF-8 bytes and read back through a UTF-8
                // StreamReader, giving the analyzer a stream over the same characters.
                byte[] byteArray = Encoding.UTF8.GetBytes(compositeLogLicenseDataReaderMessage.LicenseOutput.Data);
                stream = new MemoryStream(byteArray);
                licenseOutput.OutputStream = new StreamReader(stream, Encoding.UTF8);
            }
            else
            {
                licenseOutput.OutputStream = null;
            }

            licenseOutput.LogsData = new List<LogData>();
            // Flattens the message's log parts into LogData entries for this LMHost.
            InitLogsData(licenseOutput.LogsData, compositeLogLicenseDataReaderMessage);

            // Null when the message has no port status.
            licenseOutput.StatusData = compositeLogLicenseDataReaderMessage.PortStatus?.Data;

            licenseOutput.ExecutionEnvironment = CommandExecutionEnvironment.Server;
            // The broker stamps messages in the LM server's local time. The conversion uses the
            // time zone resolved in the constructor, so the RecentSuccessfulQueryDateUTC
            // comparison is made in UTC.
            licenseOutput.ExecutionTime = TimeZoneInfo.ConvertTimeToUtc(compositeLogLicenseDataReaderMessage.LmServerMessageLocalTime, _timeZone);
            licenseOutput.Host = compositeLogLicenseDataReaderMessage.SendingHost;
            licenseOutput.Port = compositeLogLicenseDataReaderMessage.SendingPort;
            licenseOutput.HostSynonyms = compositeLogLicenseDataReaderMessage.HostSynonyms;
            // for backward compatibility with old broker
            if (licenseOutput.HostSynonyms == null || licenseOutput.HostSynonyms.Count < 1)
            {
                licenseOutput.HostSynonyms = new List<string>();
                licenseOutput.HostSynonyms.Add(compositeLogLicenseDataReaderMessage.SendingHost);
            }
            licenseOutput.CultureInfo = compositeLogLicenseDataReaderMessage.CultureInfo;

            return ProcessLicenseOutput(licenseOutput, compositeLogLicenseDataReaderMessage.Offline);
        }

        /// <summary>
        /// Adds one LogData per data part of every log part, tagging each with the part's vendor
        /// and log type and with this LMHost's ID.
        /// </summary>
        private void InitLogsData(List<LogData> list, CompositeLogLicenseDataReaderMessage compositeLogLicenseDataReaderMessage)
        {
            foreach (var log in compositeLogLicenseDataReaderMessage.LogFiles.LogsParts)
            {


                list.AddRange(log.DataParts.Select(dp => new LogData(dp.ServerDateLocal, dp.Data, log.Vendor, _lmhost.ID, log.LogType)));

            }
        }

        /// <summary>
        /// Wraps a data inquiry command's output as a BrokerLicenseOutput and sends it through
        /// ProcessLicenseOutput, after stopping server-side sampling. Unlike the composite path it
        /// has no logs or status data, and the sending host is its only synonym.
        /// </summary>
        private string ProceesDataInquiryMessage(ExternalCommandMessage externCommandMessage)
        {
            _lmLogger.InfoFormat("New external command. Server: {0}. Port: {1}. . Output Format: {2}. Command Line: {3}. At server local time: {4}. Read interval: {5}. Offline: {6}."
                , externCommandMessage.SendingHost
                , externCommandMessage.SendingPort
                , externCommandMessage.Format
                , externCommandMessage.CommandLine
                , externCommandMessage.LmServerMessageLocalTime.ToString("G")
                , externCommandMessage.ReadInterval.ToString()
                , externCommandMessage.Offline
                );

            // Stop server-side sampling
            _parentLmHandler.StopServerSideSampling();

            BrokerLicenseOutput licenseOutput = new BrokerLicenseOutput();

            // Encoding.UTF8.GetBytes throws on null, so a data inquiry without data ends in
            // ProcessMsg's error reply.
            byte[] byteArray = Encoding.UTF8.GetBytes(externCommandMessage.Data);
            MemoryStream stream = new MemoryStream(byteArray);
            licenseOutput.OutputStream = new StreamReader(stream, Encoding.UTF8);
            licenseOutput.ExecutionEnvironment = CommandExecutionEnvironment.Server;
            licenseOutput.ExecutionTime = TimeZoneInfo.ConvertTimeToUtc(externCommandMessage.LmServerMessageLocalTime, _timeZone);
            licenseOutput.Host = externCommandMessage.SendingHost;
            licenseOutput.Port = externCommandMessage.SendingPort;
            licenseOutput.HostSynonyms = new List<string>();
            licenseOutput.HostSynonyms.Add(externCommandMessage.SendingHost);

            return ProcessLicenseOutput(licenseOutput, externCommandMessage.Offline);
        }

        /// <summary>
        /// Shared path for all license output. Output older than the last successful query is not
        /// analyzed. A non-master port is analyzed only when the plugin allows it or when the
        /// master has been silent too long. In every case the header status is kept, the port
        /// status is stored and the no-message state is updated.
        /// </summary>
        private string ProcessLicenseOutput(LicenseOutput licenseOutput, bool isOffline)
        {
            var process = true;

            // If RecentSuccessfulQueryDateUTC is null, the lifted comparison is false and the
            // output goes on to the master checks.
            if ((licenseOutput.ExecutionTime < _parentLmHandler.ConfigServer.RecentSuccessfulQueryDateUTC))
            {
                process = false;
                _lmLogger.DebugFormat("Message executed at {0} is older than RecentSuccessful {1}, will not be analyzed",
                    licenseOutput.ExecutionTime, _parentLmHandler.ConfigServer.RecentSuccessfulQueryDateUTC);
            }
            else if (!_plugin.Config.SupportIsMasterAnalyzing && _parentLmHandler.MasterPortHandler != this)
            {
                // The master's own no-message state decides whether this port may act for it.
                if (_parentLmHandler.MasterPortHandler._noMessageState.IsNoMessageTimespanElapsed())
                {
                    // Mastership moves only when this port actually has output. With no stream,
                    // process stays true and the output is still analyzed, but the master does not
                    // change.
                    if (licenseOutput.OutputStream != null) //will create a "masterless" situaion False->False, to elect new master when output is available, this situation can occur when there are multiple ports for the same server
                    {
                        _lmLogger.DebugFormat("No message was received from master, moving mastership to {0}", this);
                        _parentLmHandler.MasterPortHandler = this;
                    }
                }
                else
                {
                    process = false;
                    _lmLogger.DebugFormat("Server does not support IsMaster analyzing, message from none master {0} will not be analyzed", this);
                }
            }

            // Process license output for current network-server/port combination

            ILicenseManagerHeader header;
            if (process)
            {
                // Full analysis by the parent. When analysis is skipped, the parent's
                // AnalyzeStatus still produces a header, so LastStatus and the port status are
                // always updated.
                header = _parentLmHandler.ProcessLicenseOutput(licenseOutput);
            }
            else
            {
                _lmLogger.DebugFormatEx($"Output will not be analyzed for {this}. Analyzing status...");
                header = _parentLmHandler.AnalyzeStatus(licenseOutput);
            }

            // Save last known status
            LastStatus = header.Status;

            #region Process port status

            string result = null;

            using (new LogStageNamer("PortStatus"))
            {
                // The returned status result is the broker reply for every license output path.
                result = ProcessPortStatus(header, licenseOutput.ExecutionTime, isOffline, licenseOutput.Host, licenseOutput.Port);
            }

            #endregion

            // Null output counts as a missed message and non-null output as a received one. This
            // drives IsNoMessageTimespanElapsed and IsNoMessageHandlingRequired on later calls.
            if (licenseOutput.OutputStream == null)
            {
                _noMessageState.NoMessageHandled();
            }
            else
            {
                _noMessageState.MessageHandled();
            }

            return result;
        }

        /// <summary>
        /// Hands a license file update to the parent only when this port is master. A null message
        /// or an unknown host gets an error reply, and a non-master gets an empty reply.
        /// </summary>
        private string ProcessLicenseFilesMessage(LicenseFilesUpdateMessage licenseFilesMessage)
        {
            string result = "";
            string errorMessage = "";

            if (licenseFilesMessage == null)
            {
                errorMessage = "Could not analyze the license File Message ";
                _lmLogger.Error(errorMessage);
                return XMLBuilder.BuildErrorMessage(errorMessage);

            }

            if (_lmhost == null)
            {
                _lmLogger.Error(string.Format("Unknown server/port: {0}/{1}. License file message will not be processed", licenseFilesMessage.SendingHost, licenseFilesMessage.SendingPort));
                return XMLBuilder.BuildErrorMessage(string.Format("Unknown server/port: {0},{1}", licenseFilesMessage.SendingHost, licenseFilesMessage.SendingPort));
            }

            if (_parentLmHandler.MasterPortHandler != this)
            {
                _lmLogger.DebugFormat("Host: {0}@{1} is not the current master, license file message will not be processed", licenseFilesMessage.SendingPort, licenseFilesMessage.SendingHost);
                result = string.Empty;
            }
            else
            {
                result = _parentLmHandler.HandleLicenseFileMessage(licenseFilesMessage);
            }

            return result;
        }

        /// <summary>
        /// Answers an uploader's request to start uploading with a data completion status. The
        /// status is true while completion is in its critical retrieval stage, which refuses the
        /// upload. Otherwise completion is paused, the keep-alive clock starts and the reply is
        /// false, so the uploader may proceed.
        /// </summary>
        private string ProcessLogsUploaderStartMessage(LogsUploaderStart logsUploaderStartMessage)
        {
            bool isdataCompletionEnabled = true;
            if (_inDataCompletionRetrievalStage)
            {
                _lmLogger.InfoFormat("Received LogsUploaderStartMessage. Data completion is currently is critical stage. Forbidding uploading");
            }
            else
            {
                // Completion is paused before the keep-alive timer starts, and only
                // ProcessLogsUploaderEndMessage or a keep-alive timeout turns it back on.
                _completionTimer.Enabled = false;
                _logsUploadingKeepAliveTime = DateTime.UtcNow;
                _lmLogger.InfoFormat("Received LogsUploaderStartMessage. Updating keep alive time to: {0}. Disabling data completion", _logsUploadingKeepAliveTime);
                isdataCompletionEnabled = false;
                if (_logsUploaderKeepaliveTimer == null)
                {
                    // Created once and reused by later uploads. Its interval is 60 × 1000 = 60,000
                    // ms with the default setting.
                    _logsUploaderKeepaliveTimer = new Timer(_secondsToLogsUploaderKeepAlive * 1000);
                    _logsUploaderKeepaliveTimer.Elapsed += LogsUploaderKeepaliveTimer_Elapsed;
                }
                _logsUploaderKeepaliveTimer.Enabled = true;
            }
            return XMLBuilder.BuildDataCompletionStatusMessage(_host, _port, isdataCompletionEnabled);
        }

        /// <summary>
        /// Runs on each tick. If no keep-alive came for more than ten periods (600 s by default),
        /// the upload is presumed stopped: data completion resumes and the timestamp is cleared.
        /// Otherwise the timer is re-armed for another tick. Exceptions are logged, not rethrown.
        /// </summary>
        private void LogsUploaderKeepaliveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled first, so the timer ticks again only through the re-arm below. A null
            // timestamp or a timeout leaves it off.
            _logsUploaderKeepaliveTimer.Enabled = false;
            if (!_shouldStop)
            {
                // Timer callbacks run on thread pool threads; naming an unnamed one ties its log
                // lines to this host and port.
                if (Thread.CurrentThread.Name == null)
                    Thread.CurrentThread.Name = String.Format("LogsUploaderKeepaliveTimerThread_Server-{0}_Port-{1}", _host, _port);
                try
                {
                    if (!_logsUploadingKeepAliveTime.HasValue)
                    {
                        _lmLogger.InfoFormat("_logsUploadingKeepAliveTime is null");
                    }
                    else if (DateTime.UtcNow.Subtract(_logsUploadingKeepAliveTime.Value).TotalSeconds > _secondsToLogsUploaderKeepAlive * 10)
                    {
                        _lmLogger.ErrorFormat("Didn't get any logs uploader keep alive since: {0}. Assuming that uploading stopped & resuming data completion", _logsUploadingKeepAliveTime.Value);

                        // Checked again because Stop may have run since the check above.
                        if (!_shouldStop)
                        {
                            _completionTimer.Enabled = true;
                        }
                        _logsUploadingKeepAliveTime = null;
                    }
                    else if (!_shouldStop)
                    {
                        // Still inside the window: armed for one more period.
                        _logsUploaderKeepaliveTimer.Enabled = true;
                    }
                }
                catch (Exception ex)
                {
                    _lmLogger.Error(ex);
                }
            }

        }

        /// <summary>
        /// Resumes data completion and stops keep-alive tracking when the uploader reports it has
        /// finished. It returns an empty reply.
        /// </summary>
        private string ProcessLogsUploaderEndMessage(LogsUploaderEnd logsUploaderEndMessage)
        {
            _lmLogger.InfoFormat("Received LogsUploaderEndMessage. Resuming data completion");
            _completionTimer.Enabled = true;
            if (_logsUploaderKeepaliveTimer != null)
            {
                _logsUploaderKeepaliveTimer.Enabled = false;
            }
            _logsUploadingKeepAliveTime = null;
            return string.Empty;
        }

        /// <summary>
        /// Only refreshes the timestamp the keep-alive timer checks; it does not re-enable that
        /// timer.
        /// </summary>
        private string ProcessLogsUploaderKeepaliveMessage(LogsUploaderKeepAlive logsUploaderKeepAliveMessage)
        {
            _logsUploadingKeepAliveTime = DateTime.UtcNow;
            _lmLogger.InfoFormat("Received LogsUploaderStartMessage. Updating keep alive time to: {0}", _logsUploadingKeepAliveTime);
            return string.Empty;
        }

        /// <summary>
        /// Parses the denial output with the plugin, keeps only denials strictly newer than the
        /// newest one stored for this LMHost, and passes them on to be stored. Repeated output
        /// therefore does not add the same denial twice. In the live monitoring version denials are
        /// ignored.
        /// </summary>
        private void HandleDenialMessage(ExternalCommandMessage denialsMessage)
        {
            // handling denials not supported in LiveMonitoringVersion
            if (IsLiveMonitoringVersion())
            {
                _lmLogger.Info("LiveMonitoringVersion - denials message will be ignored");
                return;
            }

            _customerName = denialsMessage.SendingCustomer;

            string output = denialsMessage.Data;

            // Need to parse the output
            IList<ILogAction> denials = _plugin.Analyzer.ParseDenials(denialsMessage.LmServerMessageLocalTime, _timeZone, output);

            DenialRepository denialRepo = new DenialRepository(_customerName);
            PendingDenialRepository pendingDenialRepository = new PendingDenialRepository(_customerName);
            _lmLogger.DebugFormat("Total number of denials read from output file is {0} ", denials.Count);


            DateTime newestDenialDateInDB = denialRepo.GetLatestDenialDatePerLMHost(_lmhost);
            _lmLogger.DebugFormat("Latest denial in DB is from {0} ", newestDenialDateInDB);

            // The strict > drops denials at the same UTC time as the newest stored one, as well as
            // older ones.
            IList<ILogAction> filteredNewLicenseDenials = denials.Where(d => d.ActionTimeUtc > newestDenialDateInDB).ToList();
            _lmLogger.DebugFormat("There are {0} denials newer than the denials in DB ", filteredNewLicenseDenials?.Count);



            // Denials flagged '1' as false become FalseDeny; all others become Creation.
            IList<CompletionDenial> completionDenials = filteredNewLicenseDenials.Select(d => new CompletionDenial(d, d.IsFalseDenial == '1' ? DenialStatus.FalseDeny : DenialStatus.Creation, null)).ToList();

            HandlePluginDenials(denialRepo, completionDenials, pendingDenialRepository);



        }
        /// <summary>
        /// Loads the server's active licenses for the denied features within the time span of the
        /// denials, then stores the denials against them. A null or empty list does nothing. If no
        /// active license is found, every denial in the batch is dropped with a logged error.
        /// </summary>
        public void HandlePluginDenials(DenialRepository denialRepo, IList<CompletionDenial> newLicenseDenials, PendingDenialRepository pendingDenialRepository)
        {
            if (denialRepo == null)
            {
                throw new ArgumentNullException("denialRepo");
            }

            if (newLicenseDenials != null && newLicenseDenials.Count > 0)
            {
                var filteredPluginDenials = newLicenseDenials;
                var featuresNames = filteredPluginDenials.Select(d => d.FeatureName).Distinct().ToList();
                // Sorted by ticks so that the first and last entries give the earliest and latest
                // denial times. For example, times 10:05, 09:58 and 10:01 give the range 09:58 to
                // 10:05.
                var denialTimestamps = filteredPluginDenials.Select(s => s.ActionTimeUtc).OrderBy(s => s.Ticks).ToList();
                LicenseRepository licenseRepo = new LicenseRepository(_customerName);
                var licensesInDB = licenseRepo.GetActive(_lmhost.LicServer, featuresNames, denialTimestamps.FirstOrDefault(), denialTimestamps.LastOrDefault());

                if (licensesInDB == null || !licensesInDB.Any())
                {
                    _lmLogger.ErrorFormat("No active licenses found for denials within time range: {0}-{1}", denialTimestamps.FirstOrDefault(), denialTimestamps.LastOrDefault());
                }
                else
                {
                    HandleDenials(denialRepo, filteredPluginDenials, pendingDenialRepository, licensesInDB);
                }
            }
        }

        /// <summary>
        /// Stores a batch of denials in one session and one transaction. Each denial that the
        /// feature resolver can match to one of the given licenses is saved, and also queued as
        /// pending when LMHandler allows it. Unmatched denials are logged and skipped. The commit
        /// runs once after the loop, so the whole batch shares one transaction.
        /// </summary>
        public void HandleDenials(DenialRepository denialRepo, IList<CompletionDenial> newLicenseDenials, PendingDenialRepository pendingDenialRepository, IList<License> licensesInDB)
        {
            using (var session = SessionProducer.Instance.OpenSession(_customerName, false))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // The user header cache for this customer is built before any denial is
                    // resolved.
                    UserHeaderCache.Create(CustomerMapper.Map[_customerName]);
                    var featureResolver = new FeatureResolver(_lmLogger, _customerName);

                    foreach (var denial in newLicenseDenials)
                    {
                        // link to license should be done by plugin.
                        // now that we analyzed Flexlm and Rlm, we fallback to the general analyze of license.

                        //make sure product name is full name from flexspec (not as is denial string from the log file)
                        //make sure vendor name new vendor is full name and not abbreviation (taken from the one from license)
                        //make sure product name is "Uncounted" and not "Internal License Key" (taken from the one from license)
                        //convert last two fields first is vendor new and second is product name new
                        if (featureResolver.SetCommonLicensesProperties(denial, licensesInDB, _plugin.Config.UsePartialVendorNameInDenials))
                        {
                            _lmLogger.InfoFormat("Adding new denial to DB: [{0}]", denial);

                            var denialPersistance = new DenialPersistenceHandler(_customerName, _lmLogger, denial, _lmhost, _lmhost.LicServer);
                            Denial persistedDenial = denialPersistance.CreatePersistenceObject(session);
                            // The add uses the same session as the pending row below, so both are
                            // written by the one commit.
                            denialRepo.Add(session, persistedDenial, licensesInDB);

                            //add pending denial to repository
                            if (LMHandler.AddToPendingDenialTable(_lmhost, persistedDenial))
                            {
                                pendingDenialRepository.Add(session, persistedDenial);
                            }
                        }
                        else
                        {
                            _lmLogger.ErrorFormat("Ignore denial [{0}]: Could not find matched License in DB", denial);
                        }
                    }
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Shuts the handler down: sets the stop flag the timer callback checks, cancels the token,
        /// and stops and detaches the keep-alive timer. _completionTimer is not touched here.
        /// </summary>
        internal void Stop()
        {
            _shouldStop = true;
            _lmLogger.DebugFormat("Stop port handler of {0}@{1}", _port, _host);
            _handleMessageCancelToken.Cancel();

            if (_logsUploaderKeepaliveTimer != null)
            {
                _logsUploaderKeepaliveTimer.Stop();
                _logsUploaderKeepaliveTimer.Enabled = false;
                // Detaching the handler means a tick that arrives later no longer runs the
                // callback.
                _logsUploaderKeepaliveTimer.Elapsed -= LogsUploaderKeepaliveTimer_Elapsed;
            }
        }

        /// <summary>
        /// Adds an Alert-severity console alert from the broker source for the parent's configured
        /// server. A failure while saving is logged as a warning and not rethrown.
        /// </summary>
        private void Alert(string title, string message)
        {
            try
            {
                ConsoleAlertRepository consoleAlertRepository = new ConsoleAlertRepository(_customerName);
                ConsoleAlert consoleAlert = new ConsoleAlert
                {
                    ParentServer = _parentLmHandler.ConfigServer,
                    AlertTitle = title,
                    DeliveryTimeUTC = DateTime.UtcNow,
                    Description = message,
                    Severity = AlertSeverity.Alert.ToString(),
                    Source = AlertSource.Broker
                };
                consoleAlertRepository.Add(consoleAlert);
            }
            catch (Exception ex)
            {
                _lmLogger.Warn(ex);
            }
        }

        /// <summary>
        /// Gives a form such as "PortHandler&lt;27000@lmhost1&gt;", which identifies the port in
        /// the debug messages above.
        /// </summary>
        public override string ToString()
        {
            return GetType().Name + "<" + _port + "@" + _host + ">";
        }

        /// <summary>
        /// Returns the LMHost passed to the constructor, which HandlePortMessage matches incoming
        /// messages against.
        /// </summary>
        internal LMHost GetHost()
        {
            return _lmhost;
        }
    }
}
