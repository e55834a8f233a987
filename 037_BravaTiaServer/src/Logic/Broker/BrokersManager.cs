/*
 * Keeps one BrokerHandler per license-server host for a single customer and routes broker commands
 * through them. Handlers are made at Start from the repository's host list, or on first use
 * through GetBrokerHandler. Fetch-file and license-removal requests become BrokerLmCommands queued
 * on the parent host's handler, and the command ID is returned as a task id. Callers later poll
 * that id: the status methods read the command back from BrokerLmCommandsRepository, whose
 * ExecutionResult and data are set elsewhere, for example by DownloadCompleted. The handler
 * dictionary is the shared state; GetBrokerHandler locks it and Stop swaps it for an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.Server.VO;
using BravaTia.Server.VO.BrokerMessages;
using log4net;
using BravaTia.Server.DAL.Repositories;
using System.Windows.Forms;
using BravaTia.Server.Enums;
using BravaTia.Server.DAL.Domain;
using System.IO;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public;
using SeltaNo.Shared;
using HttpMultipartParser;

namespace BravaTia.Server.Logic.Broker
{
    public sealed class BrokersManager
    {
        static readonly ILog _logger = LogManager.GetLogger(typeof(BrokersManager));
        /// <summary>
        /// Keyed by host name with a case-insensitive comparer (set in the constructor and in
        /// Stop), so "Srv1" and "SRV1" share one handler.
        /// </summary>
        private Dictionary<string, BrokerHandler> _brokerHdlrs;

        private string _customerName;

        /// <summary>
        /// Serializes creation of fetch-file commands only; license-removal commands use their own
        /// lock, so the two kinds can be created at the same time.
        /// </summary>
        object _lockerAddFileFetchCommand= new object();
        object _lockerAddLicenseRemoveCommand = new object();
        private List<HostTimezone> _hostsTz;
        /// <summary>
        /// Guards the check-then-add in GetBrokerHandler, so two threads asking for a new host at
        /// once get the same handler.
        /// </summary>
        private object stamObjForLock = new object();

        public BrokersManager(string custName)
        {
            _brokerHdlrs = new Dictionary<string, BrokerHandler>(StringComparer.OrdinalIgnoreCase);
            _customerName = custName;
        }

        /// <summary>
        /// Get-or-create: the first call for "srv1" builds and stores a handler, and a later call
        /// for "SRV1" returns that same instance.
        /// </summary>
        public BrokerHandler GetBrokerHandler(string host)
        {
            lock (stamObjForLock)
            {
                if (!_brokerHdlrs.ContainsKey(host))
                {
                    BrokerHandler brHandler = new BrokerHandler(this, host,_customerName);
                    _brokerHdlrs.Add(host, brHandler);
                }

                return _brokerHdlrs[host];
            }
        }


        /// <summary>
        /// Returns a new list from ToList, so handlers added or a Stop call afterwards do not
        /// change a list already handed out.
        /// </summary>
        public IList<BrokerHandler> BorkerHandlers
        {
            get
            {
                return _brokerHdlrs.Values.ToList();
            }
        }

        public void Start()
        {
            StartBrokerHandlers();
        }

        /// <summary>
        /// Hosts come from LicenseServerRepository.GetHostNames(true, null). Distinct compares
        /// case-sensitively but the dictionary does not, so the ContainsKey check keeps hosts that
        /// differ only by case from making Add throw. A failure for one host is logged and the loop
        /// moves on; a failure reading the list is logged and leaves the dictionary as it was.
        /// </summary>
        private void StartBrokerHandlers()
        {
            try
            {
                LicenseServerRepository lsrepo = new LicenseServerRepository(_customerName, null);
                List<string> hosts = lsrepo.GetHostNames(true, null).Distinct().ToList();
                foreach (string host in hosts)
                {
                    try
                    {
                        if (!_brokerHdlrs.ContainsKey(host))
                        {
                            BrokerHandler brHandler = new BrokerHandler(this, host, _customerName);
                            _brokerHdlrs.Add(host, brHandler);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Could not create broker handler for host:" + host, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed starting broker handlers", ex);
            }

        }

        /// <summary>
        /// Analyze may return null; only a non-null message gets the customer name stamped, and
        /// null is passed back as it is.
        /// </summary>
        public BaseBrokerMessage ParseMessage(string message)
        {
            BrokerMessageAnalyzer brkrMsgAnalyzer = new BrokerMessageAnalyzer(message);
            BaseBrokerMessage brkMessage = brkrMsgAnalyzer.Analyze(null);
            if (brkMessage!=null)
            {
                brkMessage.SendingCustomer = _customerName;
            }
            return brkMessage;
        }

        /// <summary>
        /// Success XML is built only when the repository reports a removal. A null request or an
        /// empty hostname skips the repository call and gives the error XML; with a null request
        /// the host part of the message is empty, because string.Format writes null as an empty
        /// string.
        /// </summary>
        internal string RemoveBroker(RemoveBrokerRequest removeBrokerRequest)
        {
            string xmlResponse;
            bool removed = false;
            BrokerRepository brokerRepo = new BrokerRepository(_customerName);

            if (removeBrokerRequest!=null && !string.IsNullOrEmpty( removeBrokerRequest.Hostname))
            {
                removed=brokerRepo.RemoveByHost(removeBrokerRequest.Hostname);
            }

            if (removed)
            {
                xmlResponse = XMLBuilder.BuildSuccessMessage();
            }
            else
            {
                xmlResponse = XMLBuilder.BuildErrorMessage(string.Format("Could not delete broker from host : {0}", removeBrokerRequest != null ? removeBrokerRequest.Hostname : null));
            }
            return xmlResponse;
        }

        /// <summary>
        /// Replaces the dictionary rather than clearing it. Lists already taken from BorkerHandlers
        /// keep the old handlers, and later GetBrokerHandler calls create new ones.
        /// </summary>
        internal void Stop()
        {
            _brokerHdlrs = new Dictionary<string, BrokerHandler>(StringComparer.OrdinalIgnoreCase);
        }

        #region  Fecth file support

        /// <summary>
        /// Looks up the LM host by file.HostId, builds a fetch_file command whose single data item
        /// is the server-side path, and queues it on that host's handler. The task id is read from
        /// cmd.ID after queuing; any exception is logged and 0 is returned instead.
        /// </summary>
        internal int AddFileFetchCommand(LmFileForDownload file)
        {
            int taskId = 0;
            try
            {
                lock (_lockerAddFileFetchCommand)
                {
                    LicenseServerRepository lrepo = new LicenseServerRepository(_customerName, null);
                    LMHost host = lrepo.GetLMHostName(file.HostId);

                    BrokerLmCommands cmd = new BrokerLmCommands();
                    cmd.Command = BrokerCommands.fetch_file;
                    cmd.CreateSingleCommandData(file.PathOnServer);

                    cmd.ParentHost = host;
                    AddBrokerCommand(cmd);
                    taskId = cmd.ID;
                    _logger.DebugFormat("Added fetch file command for file: [{0}], on host: [{1}], taskId:[{2}]", file.FileName, file.HostId,taskId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(
                    string.Format("Failed to add fetch file command for file: [{0}], on host: [{1}]", 
                    file.FileName, file.HostId), ex);
            }
            return taskId;
        }

        /// <summary>
        /// Maps the stored command state to a fetch status: NEW to Pending, ON_PROCESS to Working,
        /// OK to Complete with a download link, ERROR to Cancel. Any other state leaves the
        /// response's default status. A missing command or a repository exception is reported
        /// through Data and Error rather than thrown.
        /// </summary>
        internal FileFetchStatusResponse GetFetchFileStatus(int taskId)
        {
            FileFetchStatusResponse ret = new FileFetchStatusResponse();
            BrokerLmCommandsRepository cmdRepo = new BrokerLmCommandsRepository(_customerName);
            try
            {
                BrokerLmCommands cmd = cmdRepo.GetById(taskId);
                if (cmd!=null)
                {
                    _logger.Debug(string.Format("found command with task (BrokerLmCommands) ID:{0}, ExecutionResult:{1}",cmd.ID,cmd.ExecutionResult));
                    switch (cmd.ExecutionResult)
                    {
                        case BrokerCommandExecutionStatus.NEW:
                            ret.FetchStatus = FetchStatus.Pending;
                            break;
                        case BrokerCommandExecutionStatus.ON_PROCESS:
                            ret.FetchStatus = FetchStatus.Working;
                            break;
                        case BrokerCommandExecutionStatus.OK:
                            ret.FetchStatus = FetchStatus.Complete;
                            try
                            {
                                // Once DownloadCompleted has run, CommandData holds the file name
                                // it stored, and this is the value checked and linked below.
                                string downloadPath = cmd.CommandData;
                                // A link is built only when the stored path lies inside the
                                // customer's download path and the file exists on disk. Any other
                                // path is reported as a failed download.
                                string downloadRoot = Path.GetFullPath(ExportManager.Instance().GetDownloadPath(_customerName)).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                                // GetFullPath resolves relative and ".." segments before the
                                // prefix test. With root C:\dl\, the path C:\dl\..\x.txt becomes
                                // C:\x.txt and is rejected, and because the root ends with a
                                // separator C:\dl2\x.txt does not match either.
                                string fullDownloadPath = Path.GetFullPath(downloadPath);
                                if (fullDownloadPath.StartsWith(downloadRoot, StringComparison.OrdinalIgnoreCase) && File.Exists(fullDownloadPath))
                                {
                                    string downloadLink= ExportManager.Instance().CreateDownloadLink(downloadPath, _customerName);
                                    // An empty link is treated as a missing URL setting: the task
                                    // is reported as Cancel and a Warning console alert is stored.
                                    // Each poll of a finished task while the setting is absent
                                    // adds another alert.
                                    if (string.IsNullOrEmpty(downloadLink))
                                    {
                                        string noUrlConfSetMessage = "file fetch url configuration value is not defined";
                                        ret.Data = noUrlConfSetMessage;
                                        ret.Error = new Error() { Message = noUrlConfSetMessage };
                                        ret.FetchStatus = FetchStatus.Cancel; 
                                        // send console alert for customer
                                        string alertTitle = string.Format("{0}. please configure in \"Administration | File Fetch\" window.", noUrlConfSetMessage);
                                        ConsoleAlertRepository alertRepo = new ConsoleAlertRepository(_customerName);
                                        ConsoleAlert alert = new ConsoleAlert() { AlertTitle = alertTitle, DeliveryTimeUTC = DateTime.UtcNow, Severity = "Warning", Source = AlertSource.Configuration };
                                        alertRepo.Add(alert);
                                        return ret;
                                    }

                                    ret.Data = downloadLink;
                                }
                                else
                                {
                                    ret.FetchStatus = FetchStatus.Cancel;
                                    string errMsg = string.Format("There was a problem downloading file: [{0}] , please try again.", downloadPath);
                                    ret.Data = errMsg;
                                    ret.Error = new Error() { Message = errMsg };
                                }
                            }
                            catch (Exception ex)
                            {
                                ret.Data = "Could not get link for requested file";
                                ret.Error = new Error() { Message = "Failed to get link." + ex.Message };
                            }
                            break;
                        // Only Data is set here; Error stays unset for a broker-side failure.
                        case BrokerCommandExecutionStatus.ERROR:
                            ret.FetchStatus = FetchStatus.Cancel;
                            ret.Data = "Broker failed to send file to server";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    ret.Data = "Could not find command\task id:" + taskId;
                    ret.Error = new Error { Message = ret.Data };
                }
            }
            catch (Exception ex)
            {
                ret.Data = "Failed to get fetch file status for task id:" + taskId;
                ret.Error = new Error () { Message = string.Format("{0}, Exception:{1}",ret.Data,ex.Message) };
            }
            return ret;
        }

        /// <summary>
        /// Follows the same lookup and mapping as GetFetchFileStatus, but no link is built: OK
        /// simply means Complete. UNKNOWN and ERROR both map to FetchStatus.Error and are logged,
        /// and lookup failures are logged as well as returned.
        /// </summary>
        internal FileFetchStatusResponse GetUploadLicenseFileStatus(int taskId)
        {
            FileFetchStatusResponse ret = new FileFetchStatusResponse();
            BrokerLmCommandsRepository cmdRepo = new BrokerLmCommandsRepository(_customerName);
            try
            {
                BrokerLmCommands cmd = cmdRepo.GetById(taskId);
                if (cmd != null)
                {
                    _logger.Debug(string.Format("found command with task (BrokerLmCommands) ID:{0}, ExecutionResult:{1}", cmd.ID, cmd.ExecutionResult));
                    switch (cmd.ExecutionResult)
                    {
                        case BrokerCommandExecutionStatus.NEW:
                            ret.FetchStatus = FetchStatus.Pending;
                            break;
                        case BrokerCommandExecutionStatus.ON_PROCESS:
                            ret.FetchStatus = FetchStatus.Working;
                            break;
                        case BrokerCommandExecutionStatus.OK:
                            ret.FetchStatus = FetchStatus.Complete;
                            break;
                        case BrokerCommandExecutionStatus.UNKNOWN:
                        case BrokerCommandExecutionStatus.ERROR:
                            ret.FetchStatus = FetchStatus.Error;
                            ret.Error = new Error() { Message = "Broker failed to upload license file to LM server" };
                            _logger.ErrorFormat("Broker failed to upload license file to LM server, ExecutionResult: {0}", (cmd.ExecutionResult.ToString()));
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    string errMsg = "Could not find command\task id:" + taskId;
                    ret.Error = new Error { Message = errMsg };
                    _logger.Error(errMsg);
                }
            }
            catch (Exception ex)
            {
                string errMsg = "Failed to GetUploadLicenseFileStatus for task id:" + taskId;
                ret.Error = new Error() { Message = errMsg };
                _logger.Error(errMsg, ex);
            }
            return ret;
        }

        /// <summary>
        /// Marks the command OK and stores the file name as its data, which GetFetchFileStatus
        /// later checks against the download root.
        /// </summary>
        internal void DownloadCompleted(FilePart file)
        {
            BrokerLmCommandsRepository cmdsRepo = new BrokerLmCommandsRepository(_customerName);
            cmdsRepo.UpdateCommandsStatusAndData(file.TaskId, BrokerCommandExecutionStatus.OK, file.FileName);
        }
        #endregion

        /// <summary>
        /// ParentHost must be set, since its Hostname picks the handler, which is created if the
        /// host has none yet.
        /// </summary>
        public BrokerLmCommands AddBrokerCommand(BrokerLmCommands command)
        {
            return GetBrokerHandler(command.ParentHost.Hostname).AddBrokerCommand(command);
        }

        /// <summary>
        /// Every command in the list goes to the handler of the first command's host, whatever
        /// ParentHost the others carry.
        /// </summary>
        public void AddBrokerCommands(List<BrokerLmCommands> commands)
        {
            if (commands.IsNullOrEmpty())
            {
                return;
            }
            GetBrokerHandler(commands[0].ParentHost.Hostname).AddBrokerCommands(commands);
        }

        /// <summary>
        /// With multipleRemove the command is remove_few_licenses, otherwise remove_license; either
        /// way all items are packed with CreateMultipleCommandData. Returns the queued command's
        /// ID, or 0 after logging the items joined by DATA_SEPARATOR when anything throws.
        /// </summary>
        internal int AddRemoveLicenseCommand(List<LMRemoveCommandData> commandsData, LMHost parentHost, bool multipleRemove=false)
        {
            int taskId = 0;
            try
            {
                lock (_lockerAddLicenseRemoveCommand)
                {
                    BrokerLmCommands cmd = new BrokerLmCommands();

                    if (multipleRemove)
                    {
                        cmd.Command = BrokerCommands.remove_few_licenses;
                    }
                    else
                    {
                        cmd.Command = BrokerCommands.remove_license;
                    }

                    cmd.CreateMultipleCommandData(commandsData);

                    cmd.ParentHost = parentHost;
                    AddBrokerCommand(cmd);
                    taskId = cmd.ID;
                    _logger.DebugFormat("Added taskId: {0}, details: {1}", taskId, cmd);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to add remove license command : [{0}].",
                    String.Join(BrokerLmCommands.DATA_SEPARATOR,commandsData.Select(cd=>cd.ToString()))),ex);
            }
            return taskId;
        }

        /// <summary>
        /// Asks the broker repository for a record with this host name; the in-memory handler
        /// dictionary is not consulted.
        /// </summary>
        internal bool HasActiveBroker(LMHost host)
        {
            BrokerRepository brokerRepo = new BrokerRepository(_customerName);
            return brokerRepo.ExistsByHost( host.Hostname);
        }


        /// <summary>
        /// Returns the TaskState recorded by a TaskStateHandler for this task and customer, read
        /// once its Run call has returned.
        /// </summary>
        internal BrokerCommandExecutionStatus WaitTaskCompletion(int taskId)
        {
            TaskStateHandler ts = new TaskStateHandler(taskId, _customerName, _logger);
            
            ts.Run();

            return ts.TaskState;
        }
    }
}
