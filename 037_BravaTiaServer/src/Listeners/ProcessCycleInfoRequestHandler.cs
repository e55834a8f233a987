/*
 * Processes one agent cycle info message. The constructor splits the reported processes into
 * running ones and exited-or-suspended ones. HandleRequest resolves the active agent user, loads
 * that user's current license sessions into an ExecutionContext, closes sessions of ended
 * processes and records usages for unmanaged processes. Each running process is matched to license
 * usages, stored with its products and answered with its own message context. When licensed,
 * session idle times are recomputed and processes are picked for release by shutdown request, idle
 * threshold or near-midnight idleness, and the per-process messages are merged into one response.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using log4net;
using NHibernate;
using BravaTia.LicenseManager;
using BravaTia.LicenseManager.MitaRex.Enums;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using SeltaNo.Shared.Mail.Models;
using SeltaNo.Shared.Mail.Workers;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.AgentScripts;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.XML;
using SeltaNo.Shared;
using SeltaNo.Shared.LicenseServerPlugin;
using ServerTools = BravaTia.Server.Utils.ServerTools;
using Tools = BravaTia.Shared.Tools;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Handles one incoming cycle info message per instance. Per-instance state is the two parsed
    /// process lists and the agent report time. _handledProcesses, ProcessLocker and
    /// UnmanagedUsageAddingLocker are static, so every handler instance in the process shares them,
    /// and so does the procedure list in VO.AgentProcedure. Dispose has an empty body, so disposing
    /// only satisfies the IDisposable contract.
    /// </summary>
    internal sealed class ProcessCycleInfoRequestHandler : IRequestHandler<XmlUlmContext>, IDisposable
    {
        /// <summary>
        /// All stored agent processes of one user, loaded once per request in
        /// HandleSessionsIdleTimes. GetAgentProcesses filters this list in memory to find the
        /// processes that share a license session, so the database is not queried again for each
        /// session.
        /// </summary>
        private class ListOfAgentProcesses : List<AgentProcess>
        {
            public ListOfAgentProcesses(IEnumerable<AgentProcess> collection)
                :base(collection) { }

            /// <summary>
            /// Applies up to two filters in turn: the workstation, compared exactly and case
            /// sensitively, and then the user ID. A null or empty workstation skips the first
            /// filter and a null user skips the second. GetByAttributes(null, null) therefore
            /// returns a copy of the whole list.
            /// </summary>
            public IList<AgentProcess> GetByAttributes(string Workstation, UserHeader processUser)
            {
                // ToList copies the list, so filtering never changes this collection and callers
                // get an independent result.
                IList<AgentProcess> list = this.ToList();
                if (!string.IsNullOrEmpty(Workstation))
                {
                    list = list.Where(ap => ap.Workstation == Workstation).ToList();
                }

                if (processUser != null)
                {
                    // The user filter compares IDs rather than header instances, so processes
                    // loaded in separate sessions still match.
                    list = list.Where(ap => ap.ProcessUser.ID == processUser.ID).ToList();
                }

                return list;
            }

            /// <summary>
            /// Used for unmanaged sessions, whose Handle holds the OS process ID. It returns every
            /// loaded process with that ProcessID, whatever its workstation or name.
            /// </summary>
            internal IList<AgentProcess> GetByAttributes(int handle)
            {
                return this.ToList().Where(ap => ap.ProcessID == handle).ToList();
            }
        }

        /// <summary>
        /// Per-request snapshot of the active agent user, the monitored process profiles keyed by
        /// name and the user's current license sessions. CurrentSessions is the list instance
        /// passed in, not a copy. AddUsageToExecutionContext appends to it, so later steps in the
        /// same request see newly created unmanaged usages.
        /// </summary>
        private sealed class ExecutionContext
        {
            public ExecutionContext(ActiveAgentUserHeader activeAgentUser, ICollection<MonitoredProcess> monitoredProcesses, IList<CurrentSessionHeader> currentSessions)
            {
                // All three inputs are required. Null collections would otherwise fail later
                // inside lookups, far from the cause.
                if (activeAgentUser == null)
                {
                    throw new ArgumentNullException(nameof(activeAgentUser));
                }

                if (monitoredProcesses == null)
                {
                    throw new ArgumentNullException(nameof(monitoredProcesses));
                }

                if (currentSessions == null)
                {
                    throw new ArgumentNullException(nameof(currentSessions));
                }

                ActiveAgentUser = activeAgentUser;
                // ToDictionary throws ArgumentException if two profiles share a ProcName, so the
                // profile list must hold unique names. Lookups use the default, case-sensitive
                // string comparer, and the read-only wrapper keeps the map fixed for the whole
                // request.
                MonitoredProcesses = monitoredProcesses.ToDictionary(item => item.ProcName).AsReadOnly();
                // Kept as the same list so that unmanaged usages added during the request become
                // visible to the license matching done afterwards.
                CurrentSessions = currentSessions;
            }

            public ActiveAgentUserHeader ActiveAgentUser { get; }
            /// <summary>
            /// Shortcuts into the active agent user. Every database filter by user or hostname in
            /// this class goes through them.
            /// </summary>
            public UserHeader UserHeader => ActiveAgentUser.User;
            public ComputerHeader Computer => ActiveAgentUser.Computer;
            private ReadOnlyDictionary<string, MonitoredProcess> MonitoredProcesses { get; }
            public IList<CurrentSessionHeader> CurrentSessions { get; }

            /// <summary>
            /// Returns null when no profile exists for the name. Callers use that null to treat a
            /// process as unmonitored.
            /// </summary>
            public MonitoredProcess GetMonitoredProcessByName(string name) => MonitoredProcesses.GetValueOrDefault(name);

            /// <summary>
            /// Maps each agent process to its profile by ProcessName and drops processes without a
            /// profile, so the result can be shorter than the input or empty. Several processes
            /// with the same name yield the same profile several times.
            /// </summary>
            public IList<MonitoredProcess> GetMonitoredProcesses(IList<AgentProcess> process)
            {
                if (process == null)
                {
                    throw new ArgumentNullException(nameof(process));
                }

                return process.Select(item => GetMonitoredProcessByName(item.ProcessName))
                    .Where(item => item != null)
                    .ToList();
            }
        }

        /// <summary>
        /// Process name, user and workstation triples being released right now by any handler
        /// instance. TryAdd acts as a non-blocking guard: a second concurrent release of the same
        /// triple is logged and skipped instead of appending another release. The byte value
        /// carries no meaning, because the dictionary serves as a concurrent set.
        /// </summary>
        private static readonly ConcurrentDictionary<HandledProcess, byte> _handledProcesses = new ConcurrentDictionary<HandledProcess, byte>();

        /// <summary>
        /// Per-instance pool of named locks. GetUsageLock uses it so that idle writes for one
        /// license session ID within this handler are serialized.
        /// </summary>
        private NamedLocker Locker { get; } = new NamedLocker(true);

        /// <summary>
        /// Entries reported as exited, or as suspended. A suspended entry that has not exited also
        /// stays in ProcessCycleInfos, so it is both updated as running and passed to
        /// CloseClosedProcess. The list is null in the live monitoring version.
        /// </summary>
        public ReadOnlyCollection<ProcessCycleInfo> ClosedSuspendedProcessCycleInfos { get; }

        /// <summary>
        /// In the live monitoring version both lists stay null and Context and Logger are never
        /// assigned, so HandleRequest takes its empty-response path at the first check. The context
        /// null check comes after that test, so a null context is accepted only in that version.
        /// Otherwise the analyzer parses the message once here, and every later step reads these
        /// cached lists.
        /// </summary>
        public ProcessCycleInfoRequestHandler(AgentListenerRequestContext context, ILog logger = null)
        {
            if (ServerTools.IsLiveMonitoringVersion())
            {
                if (logger != null)
                {
                    logger.Info("LiveMonitoringVersion - Process Cycle Info message will be ignored");
                }

                ProcessCycleInfos = null;
                ClosedSuspendedProcessCycleInfos = null;
                return;
            }

            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            Context = context;
            // When no logger is passed, the fallback logger is named after the
            // AgentAliveRequestHandler type.
            Logger = logger ?? log4net.LogManager.GetLogger(typeof(AgentAliveRequestHandler));

            // cycleInfo is a tuple: info holds the parsed process entries and utc holds the
            // agent's report time.
            var cycleInfo = context.Analyzer.GetProcessCycleInfo(Logger);
            // The split works like this: a running entry goes only to ProcessCycleInfos, an exited
            // one only to the closed list, and a suspended, not exited one to both. For example,
            // entries A (running), B (exited) and C (suspended) give running = A, C and closed =
            // B, C.
            ProcessCycleInfos = cycleInfo.info.Where(pi => !pi.HasExited).ToList().AsReadOnly();
            ClosedSuspendedProcessCycleInfos = cycleInfo.info.Where(pi => pi.HasExited || pi.IsSuspended).ToList().AsReadOnly();
            // The agent's own report time, not server receive time, is later the reference point
            // for loading current sessions.
            AgentReportTimeUtc = cycleInfo.utc;
        }

        private AgentListenerRequestContext Context { get; }

        private ConfigService ConfigService => Context.CustomerMapper.Config;

        private BravaTiaLicensingManager LicensingManager => Context.LicensingManager;

        private string CustomerName => Context.Analyzer.CustomerName;

        private ReadOnlyCollection<ProcessCycleInfo> ProcessCycleInfos { get; }
        private ILog Logger { get; }
        /// <summary>
        /// Report time from the message. BuildExecutionContext uses it to select the sessions
        /// current at the moment the agent sampled its processes.
        /// </summary>
        private DateTime AgentReportTimeUtc { get; }

        /// <summary>
        /// The order of steps matters. The execution context must exist before closing processes
        /// and adding unmanaged usages, because AddUsageToExecutionContext appends new sessions
        /// that FillLicenseInfo then matches. Idle handling and shutdown run only after every
        /// process is updated, because they work on updatedProcessList. BuildResponse runs last,
        /// because shutdown appends messages into the per-process contexts.
        /// </summary>
        public XmlUlmContext HandleRequest()
        {
            // Returns an empty response without touching the database when neither list has
            // entries, as in the live monitoring case.
            if (ProcessCycleInfos.IsNullOrEmpty() && ClosedSuspendedProcessCycleInfos.IsNullOrEmpty())
            {
                return XmlUlmContext.Create();
            }

            Logger.Debug("********* START CYCLE INFO MESSAGE PROCESSING *********");
            LogProcessInfoRequest();

            // Only running entries contribute names. Profiles of processes found only in the
            // closed list are not loaded; CloseClosedProcess does not need them.
            var processIds = ProcessCycleInfos.Select(item => item.ProcessName).Distinct().ToArray();
            var monitoredProcesses = Context.CustomerMapper.MonitoredProcesses.GetByNames(processIds);

            // User and workstation come from the first entry only, preferring the running list.
            // They are used for every entry in the message.
            string usernameFromCycleInfo = GetUserNameFromCycleInfo();
            string workstationFromCycleInfo = GetWorkstationFromCycleInfo();

            // The sample time always equals now.
            DateTime utcNow = DateTime.UtcNow;
            DateTime sampleTimeUtc = utcNow;
            // A heartbeat time is passed only when at least one loaded profile is enabled and uses
            // a release method other than LegacyNoRelease; otherwise null is passed for it. For
            // example, a message whose only profile is LegacyNoRelease updates the sample time but
            // passes no heartbeat.
            DateTime? activeAgentHeartbeatUtc = monitoredProcesses.Any(item => item.Enabled.IsTrue() && item.ReleaseMethod != LicenseReleaseMethod.LegacyNoRelease) ? (DateTime?)utcNow : null;
            var activeAgentUser = Context.CustomerMapper.ActiveAgentUserService.GetAndUpdate(usernameFromCycleInfo,
                workstationFromCycleInfo, (DateTime?)sampleTimeUtc, activeAgentHeartbeatUtc);

            // A null result means the user and workstation pair has no active agent user record.
            // The message is then dropped with an empty response, before any process or session is
            // touched.
            if (activeAgentUser == null)
            {
                Logger.Debug($"ActiveAgentUser does not exist for user: {usernameFromCycleInfo} workstation: {workstationFromCycleInfo}. Message will not be handled.");
                return XmlUlmContext.Create();
            }

            // Loads the current sessions once for the whole message. Every later license match
            // reads from this snapshot rather than the database.
            var executionContext = BuildExecutionContext(activeAgentUser, monitoredProcesses);

            // The null-conditional keeps a null list from throwing; on null the comparison is
            // false.
            if (ClosedSuspendedProcessCycleInfos?.Count > 0)
            {
                CloseClosedProcess(executionContext);
            }
            // Must run before the per-process loop. New unmanaged usages are then already in
            // CurrentSessions when fake processes are matched to their sessions.
            CreateUsagesForUnmanagedProcesses(executionContext);
            // One message context per ProcessID. Dictionary.Add throws ArgumentException if two
            // running entries share a ProcessID, which ends the whole request with an exception.
            var messageList = new Dictionary<int, XmlUlmContext>();
            // Only processes that were stored successfully are collected here. Idle and shutdown
            // handling see no others.
            var updatedProcessList = new List<AgentProcess>();
            foreach (var info in ProcessCycleInfos)
            {
                Logger.InfoFormatEx($"Process: [{info.ProcessID}] {info.ProcessName} release method: {info.ReleaseMethod} sample time: {info.SampleTimeUTC} {(info.HasExited ? "Exited on " + info.ExitTime : string.Empty)}");
                AgentProcess updatedProcess;
                // updatedProcess stays null when the process is unmonitored or fails validation,
                // or when analysis throws before the update. Such processes still get their
                // message context, possibly an error message, but are left out of idle and
                // shutdown handling.
                var xmlContext = HandleCycleInfoProcessData(info, executionContext, out updatedProcess);
                if (updatedProcess != null)
                {
                    updatedProcessList.Add(updatedProcess);
                }

                messageList.Add(info.ProcessID, xmlContext);
            }
            // Idle times are computed when either license is present. Inside
            // HandleSessionsIdleTimes, idle interval rows are written only with actual usage
            // licensing; current idle values are written in both cases.
            if (LicensingManager.IsActualUsageLicensed || LicensingManager.IsActiveAgentLicensed)
            {
                HandleSessionsIdleTimes(executionContext, updatedProcessList);
            }

            // Shutdown needs active agent licensing. It appends release or procedure messages into
            // the contexts already in messageList, so it must run before BuildResponse.
            if (LicensingManager.IsActiveAgentLicensed)
            {
                HandleProcessShutdown(executionContext, updatedProcessList, messageList);
            }

            // A fresh context with its own XML document. BuildResponse imports nodes into it from
            // the per-process contexts.
            var response = XmlUlmContext.Create();
            BuildResponse(messageList, response);

            Logger.Debug("********* FINISH CYCLE INFO MESSAGE PROCESSING *********");
            return response;
        }

        /// <summary>
        /// Returns an empty string when both lists are empty, although HandleRequest returns before
        /// calling it in that case.
        /// </summary>
        private string GetUserNameFromCycleInfo()
        {
            string usernameFromCycleInfo = string.Empty;
            if (!ProcessCycleInfos.IsNullOrEmpty())
            {
                usernameFromCycleInfo = ProcessCycleInfos[0].ProcessUser;
            }
            else if (!ClosedSuspendedProcessCycleInfos.IsNullOrEmpty())
            {
                usernameFromCycleInfo = ClosedSuspendedProcessCycleInfos[0].ProcessUser;
            }

            return usernameFromCycleInfo;
        }

        /// <summary>
        /// Uses the same rule as GetUserNameFromCycleInfo: the first running entry, otherwise the
        /// first closed entry, otherwise an empty string.
        /// </summary>
        private string GetWorkstationFromCycleInfo()
        {
            string workstationFromCycleInfo = string.Empty;

            if (!ProcessCycleInfos.IsNullOrEmpty())
            {
                workstationFromCycleInfo = ProcessCycleInfos[0].Workstation;
            }
            else if (!ClosedSuspendedProcessCycleInfos.IsNullOrEmpty())
            {
                workstationFromCycleInfo = ClosedSuspendedProcessCycleInfos[0].Workstation;
            }

            return workstationFromCycleInfo;
        }

        /// <summary>
        /// Dumps the raw message XML, indented, only when debug logging is on. Any failure while
        /// formatting is logged and swallowed, so logging never stops message processing.
        /// </summary>
        private void LogProcessInfoRequest()
        {
            if (!Logger.IsDebugEnabled)
            {
                return;
            }

            try
            {
                // The Logger.Logger call passes this class as the caller type for the log event.
                Logger.Logger.Log(typeof(ProcessCycleInfoRequestHandler), log4net.Core.Level.Debug, Environment.NewLine + Tools.IndentXML(Context.Analyzer.XmlDoc.OuterXml), null);
            }
            catch (Exception ex)
            {
                Logger.Debug("Error exporting message to text", ex);
            }
        }

        /// <summary>
        /// For each exited or suspended entry, it first looks for a stored agent process matching
        /// workstation, process ID and name, and the user. If one is found, the process and its
        /// products are removed. If none is found, any current license sessions tied to that
        /// process ID, user and workstation are closed directly. Each entry is handled
        /// independently.
        /// </summary>
        private void CloseClosedProcess(ExecutionContext executionContext)
        {
            var processRepository = new AgentProcessRepository(CustomerName, Logger);
            foreach (var closedProcessCycleInfo in ClosedSuspendedProcessCycleInfos)
            {
                // SingleOrDefault throws InvalidOperationException if more than one stored process
                // matches. That exception leaves this method, so the remaining closed entries are
                // not processed.
                var aProcess = processRepository.GetByAttributesQuery()
                                .WithFetchProducts(true)
                                .WithWorkstation(closedProcessCycleInfo.Workstation)
                                .AppendWithProcess(closedProcessCycleInfo.ProcessID, closedProcessCycleInfo.ProcessName)
                                .WithUserId(executionContext.UserHeader.ID.Value)
                                .Execute()
                                .SingleOrDefault();
                if (aProcess != null)
                {
                    // Close time by case: exited gives ExitTime; not exited but suspended gives
                    // SuspendTime; otherwise null. Every entry in the closed list is exited or
                    // suspended, so one of the first two applies.
                    DateTime? closeTimeUtc = closedProcessCycleInfo.HasExited
                        ? closedProcessCycleInfo.ExitTime
                        : closedProcessCycleInfo.IsSuspended ? closedProcessCycleInfo.SuspendTime : (DateTime?)null;

                    // The repository receives the shutdown reason and closed document path
                    // reported by the agent together with the close time.
                    processRepository.RemoveProcess(aProcess, true, closedProcessCycleInfo.ShutdownReason, closedProcessCycleInfo.ClosedDocumentPath, closeTimeUtc);
                }
                else
                {
                    // Each fallback opens its own NHibernate session and transaction. The
                    // transaction is committed only when sessions were found; otherwise it is
                    // disposed without a commit.
                    using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                    using (var transaction = session.BeginTransaction())
                    {
                        var licInUseRepository = new LicenseInUseRepository(CustomerName);
                        // Looks up open usages by process ID, user and workstation. These usages
                        // may belong to a process that was never stored as an agent process.
                        var licenseUsages = licInUseRepository.GetCurrentByAttributes(session, closedProcessCycleInfo.ProcessID, executionContext.UserHeader, closedProcessCycleInfo.Workstation);
                        if (!licenseUsages.IsNullOrEmpty())
                        {
                            Logger.Debug($"Found {licenseUsages.Count} related sessions of closed process {closedProcessCycleInfo.ProcessID}");
                            // A default ExitTime, as for a suspended process that has not exited,
                            // makes the current time the end time. An exited process keeps its
                            // reported ExitTime.
                            DateTime endTimeUtc = closedProcessCycleInfo.ExitTime != DateTime.MinValue ? closedProcessCycleInfo.ExitTime : DateTime.UtcNow;

                            // ToList gives ForEach a list to run on. Setting EndTime on each
                            // loaded usage is what CloseSessions then stores.
                            licenseUsages.ToList().ForEach(usage => usage.EndTime = endTimeUtc);
                            licInUseRepository.CloseSessions(session, licenseUsages);
                            transaction.Commit();
                            // Statistics are refreshed only after the commit, so the cache counts
                            // only rows already closed in the database.
                            licInUseRepository.RefreshStatisticsClosedSessions(Logger, licenseUsages);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes with a web shutdown request are found first and excluded from the idle
        /// candidates. The same process is therefore never released both by request and as idle.
        /// Both idle lists use the IdleProcess reason. They are kept apart only because they are
        /// chosen by different rules.
        /// </summary>
        private void HandleProcessShutdown(ExecutionContext executionContext, List<AgentProcess> updatedAgentProcessList, Dictionary<int, XmlUlmContext> messageList)
        {
            // This call also deletes the requests it handles, so a request is consumed even if no
            // shutdown follows.
            var processesWithShutdownRequest = GetProcessesWithShutdownRequest(updatedAgentProcessList);
            // Receives the requested processes so it can skip them.
            var idleProcessList = GetIdleProcessesToBeReleased(executionContext, updatedAgentProcessList, processesWithShutdownRequest);

            if (!processesWithShutdownRequest.IsNullOrEmpty())
            {
                PerformShutdownForProcessList(processesWithShutdownRequest, ShutdownReasons.WebRequest, executionContext, messageList);
            }

            if (!idleProcessList.processesOfActuallyIdleSessions.IsNullOrEmpty())
            {
                PerformShutdownForProcessList(idleProcessList.processesOfActuallyIdleSessions, ShutdownReasons.IdleProcess, executionContext, messageList);
            }

            if (!idleProcessList.processesOfIdleSessionsCloseToMidnight.IsNullOrEmpty())
            {
                PerformShutdownForProcessList(idleProcessList.processesOfIdleSessionsCloseToMidnight, ShutdownReasons.IdleProcess, executionContext, messageList);
            }
        }

        /// <summary>
        /// For each chosen process, finds its running entry by name, ID and session ID and appends
        /// the release action to that process's message context. Processes using AgentProcedure
        /// start a procedure instead. The other release methods run under the _handledProcesses
        /// guard, which is removed in finally even when a handler throws. Light and live monitoring
        /// versions only send an e-mail notice.
        /// </summary>
        private void PerformShutdownForProcessList(List<AgentProcess> processList, ShutdownReasons reason,
           ExecutionContext executionContext, Dictionary<int, XmlUlmContext> messageList)
        {
            foreach (var process in processList)
            {
                if (!Context.IsLightVersion && !Context.IsLiveMonitoringVersion)
                {
                    // Single throws unless exactly one running entry matches name, ID and session.
                    // The processes here come from updatedProcessList, which was built from
                    // ProcessCycleInfos.
                    var aProcess = ProcessCycleInfos.Where(ci => ci.ProcessName == process.ProcessName && ci.ProcessID == process.ProcessID &&
                                                                 ci.SessionID == process.SessionID).Single();
                    // The indexer relies on HandleRequest having added a context for every running
                    // ProcessID, so the release is appended to that process's own reply.
                    var msgContext = messageList[aProcess.ProcessID];

                    // Procedure-based release is not guarded by _handledProcesses.
                    // ProcedureInitForProcess relies on its own check of the shared procedure list
                    // instead.
                    if (aProcess.ReleaseMethod == LicenseReleaseMethod.AgentProcedure)
                    {
                        ProcedureInitForProcess(process, msgContext, executionContext);
                        continue;
                    }
                    // The guard key ignores process ID, so two instances of one application for
                    // the same user and workstation are released one at a time.
                    var handledProcess = new HandledProcess(aProcess.ProcessName, aProcess.ProcessUser, aProcess.Workstation);
                    // TryAdd returns false when another handler is releasing the same name, user
                    // and workstation right now. The process is then skipped for this cycle rather
                    // than waited for.
                    if (_handledProcesses.TryAdd(handledProcess, default(byte)))
                    {
                        try
                        {
                            switch (aProcess.ReleaseMethod)
                            {
                                case LicenseReleaseMethod.WMExtension:
                                    HandleWmExtensionRelease(reason, process, aProcess, msgContext);
                                    break;
                                case LicenseReleaseMethod.Extension:
                                    HandleExtensionRelease(reason, process, aProcess, msgContext);
                                    break;
                                case LicenseReleaseMethod.BySuspension:
                                    Logger.InfoFormat(
                                        "Process {0} (proc id: [{1}]) is monitored and configured to release license in Suspension method.",
                                        process.ProcessName, process.ProcessID);
                                    // A process already suspended is not released again. Otherwise
                                    // its sessions are removed at the license manager, and
                                    // RemoveLicInLM appends a release message only if that removal
                                    // succeeded.
                                    if (!aProcess.IsSuspended)
                                    {
                                        RemoveLicInLM(process, msgContext);
                                    }
                                    else
                                    {
                                        Logger.InfoFormat(
                                            "Process: {0} (proc id: [{1}]) is already suspended. Not pursuing any actions to suspend",
                                            aProcess.ProcessName, aProcess.ProcessID);
                                    }
                                    break;
                                // Any other release method is logged and the process is left
                                // alone.
                                default:
                                    Logger.InfoFormat("Process {0} (proc id: [{1}]) is monitored but is not configured to release license, suspension or extension." ,
                                        process.ProcessName, process.ProcessID);
                                    break;
                            }
                        }
                        finally
                        {
                            // TryRemove fails only if the key is already gone. That is logged as
                            // an error because the key was added just above.
                            if (_handledProcesses.TryRemove(handledProcess, out byte value))
                            {
                                Logger.DebugFormatEx($"Removing from handledProcess. process: [{handledProcess.ProcessName}] workstation: [{handledProcess.Workstation}] user: [{handledProcess.Username}]");
                            }
                            else
                            {
                                Logger.ErrorFormatEx($"Unable to remove from handledProcess. process: [{handledProcess.ProcessName}] workstation: [{handledProcess.Workstation}] user: [{handledProcess.Username}]");
                            }
                        }
                        // Skips the "already handles" log, which is meant only for a failed
                        // TryAdd.
                        continue;
                    }                    
                    Logger.InfoFormat("BravaTia Server already handles cycle info release request of: {0}. Will be ignored", handledProcess);
                }
                else
                {
                    // In light or live monitoring mode no release is sent. Instead the e-mail
                    // alert path runs, and it has its own check against recent alerts.
                    Logger.Debug("Light Version - only send e-mail notification (if configured)");
                    var computerRepository = new ComputerRepository(CustomerName);
                    SendEmailNotice(process, executionContext.ActiveAgentUser);
                }
            }
        }

        /// <summary>
        /// Appends a release message built from the first product's parent license and server, with
        /// no extension details. ValidateProcess removed products without a parent license before
        /// the process reached updatedProcessList, so the first product has a license.
        /// </summary>
        private void HandleWmExtensionRelease(ShutdownReasons reason, AgentProcess agentProcess, ProcessCycleInfo info, XmlUlmContext messageContext)
        {
            Logger.InfoFormat($"Process {agentProcess.ProcessName} (proc id: [{agentProcess.ProcessID}]) is monitored and configured to release license in WMExtension method.");

            var product = agentProcess.Products.First();
            XMLBuilder.AppendReleaseProcessMessage(messageContext,
                                                    agentProcess.ProcessID,
                                                    agentProcess.ProcessName,
                                                    product.ParentLicense.Name,
                                                    product.ParentLicense.Version,
                                                    product.ParentLicense.ParentServerHeader.ParentServerDescription,
                                                    extensionInfo: null);
        }

        /// <summary>
        /// Builds extension shutdown details from configuration: whether to override an existing
        /// project, whether to only release without shutting the application down, where temporary
        /// projects go, and whether the open document may be saved. The last one is false when the
        /// document's directory is on the no-save list.
        /// </summary>
        private void HandleExtensionRelease(ShutdownReasons reason, AgentProcess agentProcess, ProcessCycleInfo info, XmlUlmContext messageContext)
        {
            Logger.InfoFormat("Process {0} (proc id: [{1}]) is monitored and configured to release license in Extension method.", agentProcess.ProcessName, agentProcess.ProcessID);

            var overrideExistingProject = ConfigService.GetBool("override_existing_project_when_saving");
            var releaseOnly = ConfigService.GetBool("if_extension_over_used_release_and_dont_shutdown");
            var tmpFolder = ConfigService.Get("temp_projects_location");
            // A null document path, as when ExtensionInfo is null, raises an exception inside
            // IsDocumentPathInNoSaveDirectoryList. That exception is caught there and the method
            // returns false, so saving stays enabled.
            var saveClosedDocument = !IsDocumentPathInNoSaveDirectoryList(info.ExtensionInfo?.DocumentPath);

            var extInfo = new ExtensionShutDownInfo()
            {
                IdleProcess = agentProcess,
                OverrideExistingProject = overrideExistingProject,
                Reason = reason,
                ReleaseOnly = releaseOnly,
                SaveClosedDocument = saveClosedDocument,
                TempProjectsLocation = tmpFolder
            };

            // Uses the same first-product license data as the WMExtension path, but adds the
            // extension shutdown details.
            var product = agentProcess.Products[0];
            XMLBuilder.AppendReleaseProcessMessage(messageContext,
                                                    agentProcess.ProcessID,
                                                    agentProcess.ProcessName,
                                                    product.ParentLicense.Name,
                                                    product.ParentLicense.Version,
                                                    product.ParentLicense.ParentServerHeader.ParentServerDescription,
                                                    extInfo);
        }

        /// <summary>
        /// Works session by session across the processes without a shutdown request. A session is
        /// released when at least one related profile allows idle release and every process on the
        /// session has been idle longer than the smallest MinIdleTimeInMinutes of those profiles.
        /// Token flex sessions then also need to be near midnight in the server's time zone. Other
        /// sessions need a license usage rate above the smallest ReleaseThreshold.
        /// </summary>
        private (List<AgentProcess> processesOfActuallyIdleSessions, List<AgentProcess> processesOfIdleSessionsCloseToMidnight) GetIdleProcessesToBeReleased(ExecutionContext executionContext,
                                                                                      List<AgentProcess> updatedAgentProcessList,
                                                                                      List<AgentProcess> processesWithShutdownRequest)
        {
            Logger.Debug(">>>>>> Start checking idleness (with usage over the threshold) for any of the processes");
            var processesOfActuallyIdleSessions = new List<AgentProcess>();
            var processesOfIdleSessionsCloseToMidnight = new List<AgentProcess>();

            // get all processes which has no shutdown request
            List<AgentProcess> nonRequestedProcesses = updatedAgentProcessList.Except(processesWithShutdownRequest).ToList();
            // Gathers every session held by any product of these processes; products with a null
            // session list are skipped. Distinct uses CurrentSessionHeader's own equality; the
            // processes of each session are found by SessionID below.
            var products = nonRequestedProcesses.SelectMany(ap => ap.Products).Where(p => p.ProductCurrentSessions != null).SelectMany(p => p.ProductCurrentSessions);
            foreach (var currentSession in products.Distinct().ToList())
            {
                Logger.DebugFormat("Checking license usage: {0}", currentSession);
                // A process belongs to the session if any of its products lists that SessionID.
                // The same process can therefore be examined for several sessions.
                var processesForSession = nonRequestedProcesses.Where(p => !p.Products.IsNullOrEmpty()
                                            && p.Products.SelectMany(prod => prod.ProductCurrentSessions).Select(cs => cs.SessionID).Contains(currentSession.SessionID)).ToList();

                // The profiles come only from processes on this session, so other sessions'
                // settings never apply.
                var monitoredProcesses = executionContext.GetMonitoredProcesses(processesForSession);
                // Idle release is on when at least one related profile has ShutIdleSessions other
                // than '0'; all set to '0' means the session is skipped.
                if (!monitoredProcesses.All(m => m.ShutIdleSessions == '0'))
                {
                    // Minutes become seconds. For example, profiles set to 20 and 15 minutes give
                    // 15 * 60 = 900 seconds. A process idle 901 seconds passes and one idle
                    // exactly 900 does not, because the test below is strictly greater. With
                    // thresholds 70 and 80, the smallest, 70, applies.
                    int minIdleTime = monitoredProcesses.Min(m => m.MinIdleTimeInMinutes) * 60; // minutes to seconds
                    int threshold = monitoredProcesses.Min(m => m.ReleaseThreshold);
                    Logger.DebugFormat("Measures values [in Process Profile]: Minimum idle time (seconds): {0}, Release Threshold: {1}", minIdleTime, threshold);
                    // Every process on the session must be idle. One active process keeps the
                    // whole session, and all its processes, from release.
                    if (processesForSession.All(p => p.IdleTime > Convert.ToDouble(minIdleTime)))
                    {
                        // Token flex sessions never reach the threshold check. Both of their
                        // branches continue, and they are chosen only when the session is near
                        // midnight.
                        if (currentSession.ServerTokenFlexEnabled.IsOne())
                        {
                            Logger.DebugFormat("All processes are idle more than required minimum of: {0} seconds. Continuing to check if session is close to midnight (server time)", minIdleTime);
                            if (IsIdleSessionCloseToMidnight(currentSession))
                            {
                                // Union keeps each process once even when it holds several idle
                                // sessions.
                                processesOfIdleSessionsCloseToMidnight = processesOfIdleSessionsCloseToMidnight.Union(processesForSession).ToList();
                                continue;
                            }

                            continue;
                        }

                        Logger.DebugFormat("All processes are idle more than required minimum of: {0} seconds. Continuing to check release threshold", minIdleTime);
                        // On success this call also marks the affected products in
                        // OverUsedProducts of their processes.
                        if (IsIdleSessionOverThreshold(currentSession, processesForSession, threshold))
                        {
                            processesOfActuallyIdleSessions = processesOfActuallyIdleSessions.Union(processesForSession).ToList();
                            continue;
                        }
                    }
                    else
                    {
                        Logger.DebugFormat("Not all processes are idle more than required minimum of: {0} seconds", minIdleTime);
                    }
                }
                else
                {
                    Logger.Debug("None of the monitored process(es) is configured to release idle sessions");
                }
            }
            Logger.Debug(">>>>>> Finish checking idleness (with usage over the threshold) for any of the processes");

            // Returned as a named tuple so HandleProcessShutdown can release the two groups
            // separately.
            return (processesOfActuallyIdleSessions, processesOfIdleSessionsCloseToMidnight);
        }

        /// <summary>
        /// Converts the agent's send time into the session server's time zone and measures the time
        /// left to the next local midnight. For example, server time 23:40 leaves 20 minutes: with
        /// token_flex_idle_period at 30 minutes the result is true, and at 15 minutes it is false.
        /// FindSystemTimeZoneById throws TimeZoneNotFoundException for an unknown ServerTimeZone
        /// ID.
        /// </summary>
        private bool IsIdleSessionCloseToMidnight(CurrentSessionHeader currentSessionHeader)
        {
            TimeSpan timeLimits = ConfigService.GetTimeSpan("token_flex_idle_period");
            // The agent's send time, not server time, is what gets converted.
            var utcTime = Context.Analyzer.GetAgentMessageSendTimeUTC();
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(currentSessionHeader.ServerTimeZone);

            var serverSessionTime = TimeZoneInfo.ConvertTimeFromUtc(utcTime, timeZone);
            // AddDays(1).Date is the start of the next calendar day in server time. At exactly
            // 00:00 the gap is a full 24 hours, so the result is false unless the configured
            // period exceeds a day.
            var nextCalendarDay = serverSessionTime.AddDays(1).Date;

            var timeSpan = nextCalendarDay.Subtract(serverSessionTime);
            // The comparison is strict: a gap equal to the configured period does not count as
            // close.
            var result = timeSpan < timeLimits;
            Logger.InfoFormat("CycleInfo message time (UTC): {0}. Session's Server: [{1}] Server's time zone: [{2}], CycleInfo message time (server time): {3}, idle interval for closure: {4}, result: {5}",
                utcTime, currentSessionHeader.ServerDescription, currentSessionHeader.ServerTimeZone, serverSessionTime, timeLimits, result);

            return result;
        }

        /// <summary>
        /// Reads the cached feature statistics for the session's license and returns true when the
        /// usage rate in percent exceeds threshold. Each product of these processes that holds the
        /// session is then added to its parent process's OverUsedProducts. When no statistics are
        /// cached, the result is false and nothing is marked.
        /// </summary>
        private bool IsIdleSessionOverThreshold(CurrentSessionHeader currentSessionHeader, List<AgentProcess> processesForSession, int threshold)
        {
            bool result = false;
            var statistics = Context.CustomerMapper.CustomerFeaturesStatisticsCache.GetFeaturesStatistics(new int[] { currentSessionHeader.LicenseID }).FirstOrDefault();
            if (statistics != null)
            {
                Logger.DebugFormat("Statistics for license ID: {0} name: {1} {2}", currentSessionHeader.LicenseID, currentSessionHeader.LicenseID, statistics);
                // UsagePercent is a fraction. For example, 0.85 becomes 85, which exceeds a
                // threshold of 80; a rate exactly equal to the threshold does not count.
                double usageRatePercent = statistics.UsagePercent * 100;
                Logger.InfoFormatEx($"Feature: {statistics.FeatureName}, Number of licenses: {statistics.TotalNumOfLicenses}, Number of licenses in use: {statistics.NumOfLicensesInUse}, Number of borrowed licenses: {statistics.NumOfBorrowedLicenses}, Usage rate: {usageRatePercent}, [default rate: {threshold}]");

                if (usageRatePercent > threshold)
                {
                    // A Select with side effects that ToList forces to run. The resulting list is
                    // discarded; only the OverUsedProducts additions matter.
                    processesForSession.SelectMany(p => p.Products).Where(
                        pr => pr.ProductCurrentSessions.Select(cs => cs.SessionID).Contains(currentSessionHeader.SessionID))
                        .Select(p =>
                    {
                        // OverUsedProducts starts out null, so it is created on first use.
                        if (p.ParentProcess.OverUsedProducts == null)
                        {
                            p.ParentProcess.OverUsedProducts = new List<ProcessProduct>();
                        }
                        p.ParentProcess.OverUsedProducts.Add(p);
                        return p;
                    }).ToList();

                    result = true;
                    Logger.DebugFormat("Usage rate: {0} is higher than release threshold: {1}. All related processes will be released: {2}", usageRatePercent, threshold, string.Join("| ", processesForSession));
                }
                else
                {
                    Logger.DebugFormat("Usage rate: {0} is lower than release threshold: {1}", usageRatePercent, threshold);
                }
            }
            else
            {
                Logger.DebugFormat("Statistics cache does not contain information for license ID: {0} name: {1}", currentSessionHeader.LicenseID, currentSessionHeader.LicenseID);
            }

            return result;
        }

        /// <summary>
        /// Finds recent shutdown requests for the sessions of all updated processes. Each request
        /// selects the processes whose products hold a session whose SessionID equals the request's
        /// UsedLicenseID, and marks all products of those processes as over-used. Handled requests
        /// are deleted so each acts only once.
        /// </summary>
        private List<AgentProcess> GetProcessesWithShutdownRequest(List<AgentProcess> updatedAgentProcessList)
        {
            Logger.Debug(">>>>>> Start checking shutdown requests for any of the processes");
            var processToReleaseWithRequests = new List<AgentProcess>();
            // Sessions from all products, with null session lists skipped and duplicates removed
            // by the header's equality.
            var usersCurrentSessions = updatedAgentProcessList.SelectMany(ap => ap.Products)
                .Where(p => p.ProductCurrentSessions != null).SelectMany(p => p.ProductCurrentSessions).Distinct().ToList();

            // With no sessions there is nothing to match, so the repository is never queried.
            if (!usersCurrentSessions.IsNullOrEmpty())
            {
                var requestRepo = new AppShutdownReqRepository(CustomerName);
                var requests = requestRepo.GetRecentRequestsByLicenseIds(usersCurrentSessions);

                if (requests.Count > 0)
                {
                    foreach (var request in requests)
                    {
                        Logger.DebugFormat("Found shutdown request for license id: {0}. Request UTC time: {1}", request.UsedLicenseID, request.RequestTimeUTC);

                        // Unlike the query above, this one reads ProductCurrentSessions without a
                        // null check.
                        var matchedProcesses = updatedAgentProcessList
                                .Where(p => !p.Products.IsNullOrEmpty()
                                && p.Products.SelectMany(prod => prod.ProductCurrentSessions).Select(cs => cs.SessionID)
                                    .Contains(request.UsedLicenseID)).ToList();
                        // Every product of the process is marked, not only the one on the
                        // requested session, so the release covers the whole process.
                        matchedProcesses.ForEach(p => p.OverUsedProducts = p.Products);

                        Logger.DebugFormat("Relevant processes for this request are: {0}", String.Join("| ", matchedProcesses));

                        // Union keeps a process once even when several requests point at it.
                        processToReleaseWithRequests = processToReleaseWithRequests.Union(matchedProcesses).ToList();
                    }
                    // Requests are deleted here, before any release is attempted, so a failed
                    // release does not bring them back.
                    requestRepo.RemoveMany(requests);
                }
            }
            Logger.Debug(">>>>>> Finish checking shutdown requests for any of the processes");

            return processToReleaseWithRequests;
        }

        /// <summary>
        /// Runs in two passes over the sessions of the updated processes. The first pass handles
        /// sessions whose PackageID is not 0, null included; their current idle comes from the
        /// related processes. The second pass handles package sessions (PackageID 0), which take
        /// the idle of their least idle component. The second pass reads what the first stored in
        /// sessionIdleInfos and updatedSessions, so the order is required.
        /// </summary>
        private void HandleSessionsIdleTimes(ExecutionContext executionContext,
                                                    List<AgentProcess> updatedProcess)
        {
            // Products are fetched with the processes because the idle helpers read each process's
            // products and licenses.
            var agentProcessRepo = new AgentProcessRepository(CustomerName, Logger).GetByAttributesQuery().WithFetchProducts(true);

            // Loads every stored process of the user, not only those in this message. Idle time
            // therefore reflects all processes sharing a session.
            var listOfAgentProcesses =
                new ListOfAgentProcesses(agentProcessRepo.WithUserId(executionContext.UserHeader.ID.Value).Execute());
            var idleRepository = new SessionIdleTimeRepository(CustomerName);
            // Per session ID: the updated header plus the idle interval to store, which may be
            // null. UpdateSessionsInDB writes this map.
            var updatedSessions = new Dictionary<int, Tuple<CurrentSessionHeader, SessionIdleTime>>();
            // Per session ID: the current common idle info. The package pass uses it to read
            // component idle times.
            var sessionIdleInfos = new Dictionary<int, Tuple<IdleTimesInfo, double?>>();
            var sessionHeaderComparer = new CurrentSessionHeaderKeyComparer();
            // Products are deduplicated first, then sessions are deduplicated with
            // CurrentSessionHeaderKeyComparer, so each session is handled once per request.
            var currentRelevantSessions = updatedProcess.SelectMany(ap => ap.Products).Distinct()
                                                         .SelectMany(pr => pr.ProductCurrentSessions).Distinct(sessionHeaderComparer).ToList();
            foreach (var currentRelevantSession in currentRelevantSessions.Where(u => u.PackageID != 0))
            {
                Logger.Debug($"Handling open session ID : {currentRelevantSession.SessionID}");
                // Current idle is always set, even without actual usage licensing. Only the
                // interval history below depends on that license.
                HandleCurrentIdleTime(executionContext, listOfAgentProcesses, sessionIdleInfos, currentRelevantSession);

                SessionIdleTime sessionIdleTime = null;
                if (LicensingManager.IsActualUsageLicensed)
                {
                    // For the interval history only processes whose profile tracks idle times
                    // count, unlike the current idle computed just above.
                    var idleInfo = GetCommonIdleTimeInfoOfProfileProcess(currentRelevantSession, executionContext, listOfAgentProcesses);
                    sessionIdleTime = HandleSessionIdleTime(executionContext, listOfAgentProcesses, idleRepository, currentRelevantSession, idleInfo);
                }
                else
                {
                    Logger.Debug("Actual usage is not licensed. not collecting idles sessions");
                }

                // Indexer assignment, so a later entry for the same session ID overwrites the
                // earlier one instead of throwing.
                updatedSessions[currentRelevantSession.SessionID] = Tuple.Create(currentRelevantSession, sessionIdleTime);
            }

            foreach (var pkgUsedLicense in currentRelevantSessions.Where(u => u.PackageID == 0))
            {
                // Must follow the first loop, because it reads component entries from
                // sessionIdleInfos.
                HandlePackageCurrentIdleTime(executionContext, sessionIdleInfos, pkgUsedLicense);

                SessionIdleTime sessionIdleTime = null;
                if (LicensingManager.IsActualUsageLicensed)
                {
                    // A package's components are the sessions whose PackageID equals the package's
                    // LicenseID.
                    var idleTimeIds = currentRelevantSessions.Where(u => u.PackageID == pkgUsedLicense.LicenseID)
                        .Select(sh => sh.SessionID).ToList();
                    // The package interval derives from the component intervals chosen in the
                    // first pass, not from processes.
                    IdleTimesInfo idleInfo = GetSessionIdleTimeFromComponents(pkgUsedLicense.SessionID, idleTimeIds,
                        updatedSessions, idleRepository);

                    sessionIdleTime = HandleSessionIdleTime(executionContext, listOfAgentProcesses, idleRepository,
                        pkgUsedLicense, idleInfo);
                }

                updatedSessions[pkgUsedLicense.SessionID] = Tuple.Create(pkgUsedLicense, sessionIdleTime);
            }

            // Skips opening repositories when no session qualified.
            if (updatedSessions.Count > 0)
            {
                UpdateSessionsInDB(updatedSessions, executionContext);
            }
        }

        /// <summary>
        /// Computes the idle interval for one session and keeps it only if it extends a stored
        /// interval, or if it is new and longer than the minimum inactivity. A kept interval's
        /// DeltaInSeconds is added to the session's total IdleTime. The method returns null when
        /// nothing is to be stored, and the session's totals are then left as they are.
        /// </summary>
        private SessionIdleTime HandleSessionIdleTime(ExecutionContext executionContext, ListOfAgentProcesses listOfAgentProcesses, SessionIdleTimeRepository idleRepository,
           CurrentSessionHeader pkgUsedLicense, IdleTimesInfo pkgIdleInfo)
        {
            var sessionIdle = HandleSessionIdleSessions(pkgUsedLicense.SessionID, pkgUsedLicense.StartTime, pkgIdleInfo, idleRepository);
            // Stored intervals always pass; only brand-new intervals must clear the minimum
            // inactivity.
            if (sessionIdle != null && (!sessionIdle.IsNew() || IdleSessionPassMinimumIdle(sessionIdle, executionContext, listOfAgentProcesses)))
            {
                UpdateTotalIdleOfUsage(pkgUsedLicense, sessionIdle);
            }
            else
            {
                sessionIdle = null;
                Logger.Debug($"idle session is NULL for sessionID:{pkgUsedLicense.SessionID}.");
            }

            return sessionIdle;
        }

        /// <summary>
        /// Package idle takes the most recently started interval among the component sessions. It
        /// is null if any component has no interval this cycle, so the package records idle only
        /// while every component is idle. With no component entries at all, First throws
        /// InvalidOperationException.
        /// </summary>
        private IdleTimesInfo GetSessionIdleTimeFromComponents(int packageSessionId, List<int> componentsSessionIds, Dictionary<int, Tuple<CurrentSessionHeader, SessionIdleTime>> updatedSessions, SessionIdleTimeRepository idleRepository)
        {
            IdleTimesInfo pkgIdleInfo = null;
            // Only components already in updatedSessions count; every component session was put
            // there by the first pass.
            List<SessionIdleTime> relevantSessionIdles = updatedSessions.Where(us => componentsSessionIds.Contains(us.Key)).Select(us => us.Value.Item2).ToList();

            if (relevantSessionIdles.Any(ci => ci == null))
            {
                pkgIdleInfo = null;
            }
            else
            {
                // The latest start is the shortest common idle period shared by all components.
                pkgIdleInfo = IdleTimesInfo.Create(relevantSessionIdles.OrderByDescending(ci => ci.StartIdleUtc).First());
            }

            return pkgIdleInfo;
        }

        /// <summary>
        /// A stored interval always passes. A new one passes only when it is longer than the
        /// smallest MinInacivityTimeInMinutes among the profiles of all the user's loaded
        /// processes. For example, 5 minutes gives 300 seconds, so 301 passes and 300 does not.
        /// </summary>
        private bool IdleSessionPassMinimumIdle(SessionIdleTime sessionIdle, ExecutionContext executionContext, ListOfAgentProcesses listOfAgentProcesses)
        {
            bool result = false;
            if (sessionIdle.IsNew())
            {
                // The profiles come from every loaded process of the user, not only those on this
                // session.
                var minInactivityTimeSeconds = executionContext.GetMonitoredProcesses(listOfAgentProcesses).Min(mp => mp.MinInacivityTimeInMinutes) * 60;
                if (sessionIdle.DeltaInSeconds > minInactivityTimeSeconds)
                {
                    Logger.Debug($"New idle session length:{sessionIdle.DeltaInSeconds} passed min inactivity of all related monitored processess:{minInactivityTimeSeconds}");
                    result = true;
                }
                else
                {
                    Logger.Debug($"New idle session length:{sessionIdle.DeltaInSeconds} did not pass min inactivity of all related monitored processess:{minInactivityTimeSeconds}");
                }
            }
            else
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Takes the component session with the lowest CurrentIdleTime, so a package counts as idle
        /// only as long as its least idle component. The indexer throws KeyNotFoundException if
        /// that component session was not handled in the first pass. Without any component, an
        /// error is logged and the package's current idle stays unchanged.
        /// </summary>
        private void HandlePackageCurrentIdleTime(ExecutionContext executionContext, Dictionary<int, Tuple<IdleTimesInfo, double?>> sessionIdleInfos, CurrentSessionHeader pkgUsedLicense)
        {
            var usedComponentLicense = executionContext.CurrentSessions.Where(u => u.PackageID == pkgUsedLicense.LicenseID).OrderBy(u => u.CurrentIdleTime).FirstOrDefault();
            if (usedComponentLicense != null)
            {
                IdleTimesInfo componentIdleTime = sessionIdleInfos[usedComponentLicense.SessionID].Item1;
                SetCurrentIdleTimes(componentIdleTime, pkgUsedLicense);
            }
            else
            {
                Logger.Error($"Could not find components idle time for package {pkgUsedLicense.LicenseName}, Will not set current idle time. Check package configuration");
            }
        }

        /// <summary>
        /// Computes the common idle of the session's related processes and stores it twice: in
        /// sessionIdleInfos for the package pass and on the session header itself. The double? slot
        /// of the tuple is always null here.
        /// </summary>
        private void HandleCurrentIdleTime(ExecutionContext executionContext, ListOfAgentProcesses listOfAgentProcesses, Dictionary<int,Tuple<IdleTimesInfo,double?>> sessionIdleInfos, CurrentSessionHeader usedLicense)
        {
            var idleInfo = GetCommonIdleTimeInfoOfRelatedProcess(usedLicense, executionContext, listOfAgentProcesses);
            Logger.InfoFormat("idleInfo:" + idleInfo.ToString());
            sessionIdleInfos[usedLicense.SessionID] = Tuple.Create(idleInfo, (double?)null);
            SetCurrentIdleTimes(idleInfo, usedLicense);
        }

        /// <summary>
        /// Adds only this cycle's delta, not the whole interval, so repeated cycles build up the
        /// total. For example, a total of 600 plus a delta of 60 gives 660; a null total counts as
        /// 0.
        /// </summary>
        private void UpdateTotalIdleOfUsage(CurrentSessionHeader usedLicense, SessionIdleTime sessionIdle)
        {
            if (sessionIdle != null)
            {
                usedLicense.IdleTime = (usedLicense.IdleTime ?? 0) + sessionIdle.DeltaInSeconds;
            }
        }

        /// <summary>
        /// Turns the current common idle into an idle interval for one session. Without a stored
        /// interval, a new one runs from the later of usage start and idle start to idle start plus
        /// CurrentIdleTime. With a stored latest interval, an idle start after its end opens a new
        /// interval; otherwise the stored interval is extended and DeltaInSeconds holds only the
        /// extension. For example, stored end 10:05, idle start 10:00 and 600 seconds give end
        /// 10:10 and delta 300.
        /// </summary>
        private SessionIdleTime HandleSessionIdleSessions(int usedLicenseID, DateTime? usageStartTime, IdleTimesInfo idleInfo, SessionIdleTimeRepository idleRepository)
        {
            SessionIdleTime sessionIdle = null;
            // No idle info, or zero or negative idle, produces no interval.
            if (idleInfo != null && idleInfo.CurrentIdleTime > 0)
            {
                // Only the latest stored interval, by start time, is compared with the new idle.
                SessionIdleTime lateSessionIdle = idleRepository.GetSessionIdleTimes(usedLicenseID, false).OrderByDescending(s => s.StartIdleUtc).FirstOrDefault();
                if (lateSessionIdle == null)
                {
                    // Without an idle start time no first interval can be placed, so none is
                    // created.
                    if (idleInfo.IdleStartTimeUTC != null)
                    {
                        // If usage began after idle began, the interval is clipped to usage start.
                        // For example, idle from 09:50, usage from 10:00 and 1200 seconds of idle
                        // give 10:00 to 10:10, a delta of 600.
                        var isIdleBeforeCurrentLicense = usageStartTime.Value > idleInfo.IdleStartTimeUTC.Value;
                        var sessionIdleStartUtc = isIdleBeforeCurrentLicense ? usageStartTime.Value : idleInfo.IdleStartTimeUTC.Value;
                        sessionIdle = new SessionIdleTime()
                        {
                            StartIdleUtc = sessionIdleStartUtc,
                            EndIdleUtc = idleInfo.IdleStartTimeUTC.Value.AddSeconds(idleInfo.CurrentIdleTime),
                            UsedLicenseID = usedLicenseID
                        };

                        sessionIdle.DeltaInSeconds = (sessionIdle.EndIdleUtc - sessionIdle.StartIdleUtc).TotalSeconds;
                        Logger.Debug($"First idle session for usedLicenseID :{usedLicenseID}, start:{sessionIdle.StartIdleUtc}, end:{sessionIdle.EndIdleUtc}");
                    }
                }
                else
                {
                    // Idle that began after the stored interval ended means activity in between,
                    // so a separate interval is opened.
                    if (idleInfo.IdleStartTimeUTC > lateSessionIdle.EndIdleUtc)
                    {
                        sessionIdle = new SessionIdleTime()
                        {
                            StartIdleUtc = idleInfo.IdleStartTimeUTC.Value,
                            EndIdleUtc = idleInfo.IdleStartTimeUTC.Value.AddSeconds(idleInfo.CurrentIdleTime),
                            UsedLicenseID = usedLicenseID
                        };

                        sessionIdle.DeltaInSeconds = (sessionIdle.EndIdleUtc - sessionIdle.StartIdleUtc).TotalSeconds;
                        Logger.Debug($"Creating new idle since latest idle end:{lateSessionIdle.EndIdleUtc} is before new idle start {idleInfo.IdleStartTimeUTC} it is not a continuous idle...");
                    }
                    else
                    {
                        var newEndIdleUtc = idleInfo.IdleStartTimeUTC.Value.AddSeconds(idleInfo.CurrentIdleTime);
                        // If the new end is not later than the stored end, nothing changes and
                        // null is returned, so the total is not increased twice.
                        if (newEndIdleUtc > lateSessionIdle.EndIdleUtc)
                        {
                            Logger.Debug($"Continuous idle - updating end idle to:{newEndIdleUtc}");
                            sessionIdle = lateSessionIdle;
                            // The delta is computed before EndIdleUtc is overwritten, because it
                            // needs the old end.
                            sessionIdle.DeltaInSeconds = (newEndIdleUtc - lateSessionIdle.EndIdleUtc).TotalSeconds;
                            sessionIdle.EndIdleUtc = newEndIdleUtc;
                        }
                    }
                }
            }
            else
            {
                Logger.Debug($"idleInfo is null OR idleInfo.CurrentIdleTime <= 0 for usedLicenseID:{usedLicenseID}");
            }

            return sessionIdle;
        }

        /// <summary>
        /// For each session, writes the current and total idle time to its license usage row, then
        /// inserts or updates its idle interval if one was kept.
        /// </summary>
        private void UpdateSessionsInDB(Dictionary<int, Tuple<CurrentSessionHeader, SessionIdleTime>> updatedSessions, ExecutionContext executionContext)
        {
            var licenseInUseRepository = new LicenseInUseRepository(CustomerName);
            var sessionIdleTimeRepository = new SessionIdleTimeRepository(CustomerName);

            foreach (var currentSession in updatedSessions)
            {
                Logger.InfoFormat($"item sessionID:{currentSession.Key}");
                // The header values written here were set earlier in this request by
                // SetCurrentIdleTimes and UpdateTotalIdleOfUsage.
                var rowsCount = licenseInUseRepository.UpdateIdleTime(currentSession.Key, currentSession.Value.Item1.CurrentIdleTime, currentSession.Value.Item1.IdleTime);
                Logger.InfoFormat(
                    $"UpdatedIdleTime updated {rowsCount} session. sessionId:{currentSession.Key}");
                UpdateSessionIdleTimeInDB(sessionIdleTimeRepository, currentSession.Value.Item2);
            }
        }
        private void UpdateSessionIdleTimeInDB(SessionIdleTimeRepository sessionIdleTimeRepository, SessionIdleTime sessionIdleTime)
        {
            if (sessionIdleTime != null)
            {
                // IsNew separates unsaved intervals from ones loaded from the repository. A loaded
                // interval gets only its end time updated.
                if (sessionIdleTime.IsNew())
                {
                    sessionIdleTimeRepository.Add(sessionIdleTime);
                    Logger.Info($"Added sessionIdleTime start:{sessionIdleTime.StartIdleUtc} end:{sessionIdleTime.EndIdleUtc}.");
                }
                else if (sessionIdleTime.ID > 0)
                {
                    sessionIdleTimeRepository.Update(sessionIdleTime.ID, sessionIdleTime.EndIdleUtc);
                    Logger.Info($"Updated sessionIdleTime id:{sessionIdleTime.ID} to EndTime:{sessionIdleTime.EndIdleUtc}.");
                }
                else
                {
                    Logger.ErrorFormatEx($"Idle time session ID is negative: {sessionIdleTime.ID}");
                }
            }
            else
            {
                Logger.Debug("sessionIdleTime is null. Will not add or update idle times table");
            }
        }

        /// <summary>
        /// Copies the idle value onto the session header only when it differs, so unchanged headers
        /// are not touched.
        /// </summary>
        private void SetCurrentIdleTimes(IdleTimesInfo idleInfo, CurrentSessionHeader usedLicense)
        {
            if (idleInfo.CurrentIdleTime != usedLicense.CurrentIdleTime)
                usedLicense.CurrentIdleTime = (double)idleInfo.CurrentIdleTime;
        }

        /// <summary>
        /// True only for processes with a profile whose TrackIdleTimes flag is set. A process
        /// without a profile returns false without a log entry.
        /// </summary>
        private bool IsProcessMeetProfileIdleCriteria(ExecutionContext executionContext, AgentProcess agentProcess)
        {
            bool result = false;
            var processProfile = executionContext.GetMonitoredProcessByName(agentProcess.ProcessName);
            if (processProfile != null)
            {
                if (processProfile.TrackIdleTimes.IsTrue())
                {
                    Logger.InfoFormat("Process:" + agentProcess.ProcessName + " meets profile idle criteria. process idle time will be handled");
                    result = true;
                }
                else
                {
                    Logger.InfoFormat("Process:" + agentProcess.ProcessName + " is not configured to track idle times.");
                }
            }

            return result;
        }

        /// <summary>
        /// Picks candidate processes according to the session's dup group and keeps those with a
        /// product whose parent license name equals the session's license name. A suite and a
        /// package it contains can thus share processes. IdleTimesInfo.Create then combines their
        /// idle times, without checking idle tracking settings.
        /// </summary>
        private IdleTimesInfo GetCommonIdleTimeInfoOfRelatedProcess(CurrentSessionHeader usedLicense, ExecutionContext executionContext, ListOfAgentProcesses listOfAgentProcesses)
        {
            IEnumerable<AgentProcess> usedLicProcesses = GetAgentProcesses(executionContext.UserHeader, executionContext.Computer.Hostname, usedLicense.FeatureDupGroup, listOfAgentProcesses, usedLicense);
            // filter processes that are using some of closed license (could be for example suite and a package contained in it)
            var allRelevantAgentProcesses = usedLicProcesses?.Where(ap => ap.Products?.Any(p => p.ParentLicense.Name == usedLicense.LicenseName) ?? false)
                                                                                   .ToList();
            return IdleTimesInfo.Create(allRelevantAgentProcesses);
        }

        /// <summary>
        /// Uses the same candidate selection as GetCommonIdleTimeInfoOfRelatedProcess, but only
        /// processes whose profile tracks idle times feed IdleTimesInfo.Create. It returns null
        /// when no candidate uses the license, and HandleSessionIdleSessions then creates no
        /// interval.
        /// </summary>
        private IdleTimesInfo GetCommonIdleTimeInfoOfProfileProcess(CurrentSessionHeader usedLicense, ExecutionContext executionContext, ListOfAgentProcesses listOfAgentProcesses)
        {
            IdleTimesInfo idleInfo = null;
            var usedLicProcesses = GetAgentProcesses(executionContext.UserHeader, executionContext.Computer.Hostname, usedLicense.FeatureDupGroup, listOfAgentProcesses, usedLicense);
            var monitoredProcessesForTrackingIdleTime = usedLicProcesses?.Where(ap => ap.Products?.Any(p => p.ParentLicense.Name == usedLicense.LicenseName) ?? false)?.ToList();
            if (monitoredProcessesForTrackingIdleTime != null && monitoredProcessesForTrackingIdleTime.Count > 0)
            {
                idleInfo = IdleTimesInfo.Create(monitoredProcessesForTrackingIdleTime.Where(ap => IsProcessMeetProfileIdleCriteria(executionContext, ap)).ToList());
            }
            else
            {
                Logger.Debug("There are no process relevant for feature:" + usedLicense.LicenseName);
            }

            return idleInfo;
        }

        /// <summary>
        /// An unmonitored process gets an error message context and no database work. A monitored
        /// one has its licenses matched, is validated, is stored or updated, is linked to its
        /// usages, and gets a policy message when newly added. Any exception is logged and the
        /// context built so far is returned, so one bad process does not stop the others.
        /// updatedProcess may already be set at that point if the failure came after UpdateProcess.
        /// </summary>
        private XmlUlmContext HandleCycleInfoProcessData(ProcessCycleInfo info, ExecutionContext executionContext, out AgentProcess updatedProcess)
        {
            if (info == null)
            {
                throw new ArgumentNullException(nameof(info));
            }

            if (executionContext == null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            updatedProcess = null;
            // The profile is looked up once and passed on, so the release method and thresholds
            // logged below come from configuration, not from the agent.
            var processProfile = executionContext.GetMonitoredProcessByName(info.ProcessName);
            if (processProfile == null)
            {
                Logger.ErrorFormat(
                    "BravaTia Server is not configured to monitor: {0}. ProcessCycleInfo for user: {1} on workstation: {2} will not be processed",
                    info.ProcessName, executionContext.UserHeader.UserName, executionContext.Computer.Hostname);

                return XMLBuilder.BuildErrorMessageContext($"BravaTia Server is not configured to monitor {info.ProcessName}. Ignoring");
            }

            var messageContext = XMLBuilder.CreateContext();
            try
            {
                // Returns null for an extension report without extension details, and
                // ValidateProcess then rejects it.
                var aProcess = FillLicenseInfo(info, executionContext);
                // Validation also removes products without a parent license from aProcess.
                // Everything below sees only licensed products.
                if (!ValidateProcess(aProcess))
                {
                    Logger.WarnFormat("Process id {0} [{1}] on workstation {2} for user {3} failed validation. Ignored",
                        info.ProcessID, info.ProcessName, info.Workstation, info.ProcessUser);
                    // A failed process gets an empty context and is not added to
                    // updatedProcessList.
                    return messageContext;
                }

                // True only when the process was newly inserted, which is the case that sends a
                // policy message.
                var sendPolicyMessage = UpdateProcess(info, aProcess, executionContext);
                updatedProcess = aProcess;

                // Links every session the process holds to the profile name, for each product.
                var usageIDs = aProcess.Products.SelectMany(p => p.ProductCurrentSessions).Select(p => p.SessionID).ToList();
                Context.CustomerMapper.UsageProcessService.Add(usageIDs, processProfile.ProcName);

                Logger.InfoFormatEx($"Profile for {info.ProcessName} [Vendor: {info.Vendor}] : Release Method - {processProfile.ReleaseMethod}, Min idle time - {processProfile.MinIdleTimeInMinutes} minutes, Release threshold - {processProfile.ReleaseThreshold}%, Track idle times - {processProfile.TrackIdleTimes.IsOne()},  Minimum inactivity time (for idle tracking): {processProfile.MinInacivityTimeInMinutes} minutes");

                AddPolicyResponse(processProfile, messageContext, aProcess, sendPolicyMessage);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not analyze message", ex);
            }

            return messageContext;
        }

        /// <summary>
        /// Flattens the messages of all per-process contexts into the response, in the dictionary's
        /// enumeration order. Each context has its own XML document, so nodes must be imported
        /// before they can be appended.
        /// </summary>
        private static void BuildResponse(Dictionary<int, XmlUlmContext> messagesList, XmlUlmContext response)
        {
            foreach (var message in messagesList.SelectMany(item => item.Value.Ulm.Messages))
            {
                // here we need to perform deep node copy because the response has separate xml document
                var msg = response.Document.ImportNode(message.Element, true);
                response.Ulm.Element.AppendChild(msg);
            }
        }

        /// <summary>
        /// Drops products with no parent license and accepts the process only if any remain. The
        /// removal is kept on the process, so later steps see only licensed products. A null
        /// process fails, as does one whose product list is empty from the start.
        /// </summary>
        private bool ValidateProcess(AgentProcess process)
        {
            var result = false;
            if (process != null && !process.Products.IsNullOrEmpty())
            {
                // exclude products without license as they do not make any sense
                process.Products = process.Products.Except(process.Products.Where(p => p.ParentLicense == null)).ToList();
                // Checked again after filtering, because a process whose products all lack a
                // license ends up with an empty list.
                if (!process.Products.IsNullOrEmpty())
                {
                    result = true;
                }
                else
                {
                    Logger.WarnFormat("No license matched for any product of process id {0} [{1}] on workstation {2} for user {3}",
                        process.ProcessID, process.ProcessName, process.Workstation, process.ProcessUser.UserName);
                }
            }

            return result;
        }

        /// <summary>
        /// A policy is sent only for processes that UpdateProcess newly stored. Three settings come
        /// from configuration, and whether applications with open files may be shut down comes from
        /// the profile's ProcUnreleased flag.
        /// </summary>
        private void AddPolicyResponse(MonitoredProcess processProfile, XmlUlmContext messageContext, AgentProcess process, bool sendPolicyMessage)
        {
            if (sendPolicyMessage)
            {
                var extensionVisibility = ConfigService.GetBool("agent_show_extensions_on_startup");
                var releaseAtShutdown = ConfigService.GetBool("agent_release_extensions_at_shutdown");
                var releaseUserExtensionAtShutdown = ConfigService.GetBool("agent_release_user_extensions_at_shutdown");
                var shutdownApplicationsWithOpenFile = processProfile.ProcUnreleased;
                XMLBuilder.AppendPolicyMessage(messageContext, process, extensionVisibility, releaseAtShutdown, releaseUserExtensionAtShutdown, shutdownApplicationsWithOpenFile);
            }
        }

        /// <summary>
        /// Under a named lock built from process ID, name, user, workstation and session ID, finds
        /// the stored process and updates its idle times and products, or inserts it with start and
        /// heartbeat times. It returns true only after an insert. The commit happens while the lock
        /// is held, so a concurrent message for the same process finds the row instead of inserting
        /// it a second time.
        /// </summary>
        private bool UpdateProcess(ProcessCycleInfo info, AgentProcess process, ExecutionContext executionContext)
        {
            bool sendPolicyMessage = false;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                var processRepository = new AgentProcessRepository(CustomerName, Logger, session);

                // The lock name includes session ID, so the same process ID in different sessions
                // uses separate locks.
                string name = GetAgentProcessLockName(process);
                ProcessLocker.LockRunAndFreeLock(name, () =>
                {
                    var agentProcess = processRepository.GetByAttributes(process.Workstation, process.ProcessName, process.ProcessID, process.SessionID, executionContext.UserHeader, session);
                    if (agentProcess != null)
                    {
                        // The update also stamps the current UTC time, presumably as the
                        // heartbeat, in the same call as the idle values.
                        processRepository.UpdateIdleTimes(agentProcess.ID.Value, process.IdleTime, process.IdleStartTimeUTC, DateTime.UtcNow);
                        // Reconciles the stored product list in place, then commits it in the same
                        // transaction.
                        UpdateProcessProductsInDB(agentProcess, process);
                        // Copying the stored ID lets later steps, such as the agentprocessid
                        // attribute of step messages, refer to the database row.
                        process.ID = agentProcess.ID;
                    }
                    else
                    {
                        Logger.InfoFormat("Adding new process to jalderen_agent_processes table. Process Name: {0} on Computer: {1}", process.ProcessName, process.Workstation);
                        // The start time comes from the agent report and the heartbeat from server
                        // time.
                        process.StartTimeUTC = info.StartTimeUTC;
                        process.LastHeartbeatUTC = DateTime.UtcNow;
                        processRepository.AddProcessAndProducts(process, session);
                        sendPolicyMessage = true;
                    }

                    transaction.Commit();
                });
            }
            return sendPolicyMessage;
        }
        /// <summary>
        /// Converts the cycle info into an agent process and attaches license usages to its
        /// products. An extension process that reports products has each product matched to usages,
        /// and then gets LicenseServerTypeAppManager usages from its profile added. All other
        /// processes get products built only from their profile's features. That includes extension
        /// processes without products.
        /// </summary>
        private AgentProcess FillLicenseInfo(ProcessCycleInfo info, ExecutionContext executionContext)
        {
            if (info.ReleaseMethod == LicenseReleaseMethod.Extension && info.ExtensionInfo == null)
            {
                Logger.WarnFormat(
                    "Process id {0} [{1}] on workstation {2} for user {3} is reported to have \"{4}\" release method BUT is missing some extension details",
                    info.ProcessID, info.ProcessName, info.Workstation, info.ProcessUser, info.ReleaseMethod);
                return null;
            }

            var process = info.ToAgentProcess(executionContext.UserHeader);
            if (info.ReleaseMethod == LicenseReleaseMethod.Extension && !process.Products.IsNullOrEmpty())
            {
                FillLicenseInfoForProcessProducts(process, executionContext);
                FillLicenseInfoForProcessProductsFromMonitoredProcesses(process, executionContext, appManagerOnly: true);
            }
            else
            {
                // Only the vendor constant from VendorsRepository triggers this log; other vendors
                // fall back to the same profile lookup without it.
                if (info.ReleaseMethod == LicenseReleaseMethod.Extension && process.Vendor == VendorsRepository.AUTOCAD_VENDOR_NAME)
                {
                    Logger.ErrorFormat("The Release method is Extension but no products found for process {0} , the products will be retrieved from Monitored Processes table.", process.ProcessName);
                }
                FillLicenseInfoForProcessProductsFromMonitoredProcesses(process, executionContext);
            }

            return process;
        }



        /// <summary>
        /// For running processes whose profile is fake and has features, creates one license usage
        /// per process ID and profile unless a matching current session already exists. The
        /// profile's first feature is used. Nothing happens without a positive UnmanagedProcesses
        /// license quantity. The foundSessions set keeps one existing session from matching two
        /// processes.
        /// </summary>
        private void CreateUsagesForUnmanagedProcesses(ExecutionContext executionContext)
        {
            if (executionContext == null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            // Grouping by process ID and profile collapses repeated entries of the same process
            // and keeps the first, so one process yields at most one usage.
            var toAdd = ProcessCycleInfos.Select(info => new
            {
                info,
                process = executionContext.GetMonitoredProcessByName(info.ProcessName)
            }).Where(a => a.process != null && a.process.IsFake.IsTrue() && !a.process.ProcFeatures.IsNullOrEmpty()).
            GroupBy(a => new
            {
                a.info.ProcessID,
                a.process
            }, a => a.info).Select(group => new
            {
                Info = group.First(),
                FeatureName = group.Key.process.ProcFeatures.First().FeatureName
            }).ToList();
            // Returns before reading license info when no entry qualifies.
            if (!toAdd.Any())
            {
                return;
            }

            var licenseStatistics = LicensingManager.UsageInfo[BravaTiaFeatures.UnmanagedProcesses];
            // A quantity of zero or less means the license does not cover unmanaged processes, so
            // nothing is created.
            if (licenseStatistics.Quantity <= 0)
            {
                Logger.DebugFormat($"BravaTia is not licensed to monitor Unmanaged Processes, Agent will not process these messages, please contact Bravatia sales for more information");
                return;
            }
            var foundSessions = new HashSet<int>();

            foreach (var unmanagedCycleInfo in toAdd)
            {
                Logger.DebugFormat($"Process name [{unmanagedCycleInfo.Info.ProcessName}], id: {unmanagedCycleInfo.Info.ProcessID} is Unmanaged process, check if current user named {unmanagedCycleInfo.Info.ProcessUser}, from workstation {unmanagedCycleInfo.Info.Workstation} using feature {unmanagedCycleInfo.FeatureName}, vendor {unmanagedCycleInfo.Info.Vendor} is already in used licenses table ");

                // A match needs the same start time, a handle equal to the process ID, the same
                // vendor and feature name, and the unmanaged license type. GetCurrentByProcess
                // later uses these same fields to find the usage again.
                var currentUsage = executionContext.CurrentSessions.Where(cs => cs.StartTime == unmanagedCycleInfo.Info.StartTimeUTC
                && cs.Handle == unmanagedCycleInfo.Info.ProcessID              // for unmanaged processes we store process id in the handle for param
                && cs.Vendor == unmanagedCycleInfo.Info.Vendor
                && cs.LicenseName == unmanagedCycleInfo.FeatureName
                && cs.LicenseType == LicenseTypes.UnmanagedProcess
                && !foundSessions.Contains(cs.SessionID))
                .FirstOrDefault();
                if (currentUsage != null)
                {
                    Logger.DebugFormat("Found an existing session id: {0}", currentUsage.SessionID);
                    // Recording the session stops a second process with identical fields from
                    // claiming it too.
                    foundSessions.Add(currentUsage.SessionID);
                    continue;
                }

                Logger.Debug("Unmanaged session is new. Adding it to unmanaged usage queue to be added to used licenses table");
                var featureStatistics = Context.CustomerMapper.CustomerFeaturesStatisticsCache.GetLicenseUnmanagedFeature(unmanagedCycleInfo.FeatureName, unmanagedCycleInfo.Info.Vendor);
                // Without statistics for the feature and vendor there is no license ID to link, so
                // the process is skipped.
                if (featureStatistics == null)
                {
                    Logger.ErrorFormat("Unmanaged feature {0} vendor {1} not found. Usage will not be added", unmanagedCycleInfo.FeatureName, unmanagedCycleInfo.Info.Vendor);
                    continue;
                }

                // The new usage counts one license, is not borrowed, and starts at the process
                // start time, which keeps it matchable on later cycles.
                var usage = new LicenseInUseHS()
                {
                    Borrowed = 0,
                    LicenseUser = executionContext.UserHeader.ToUser(),
                    LmStartTime = unmanagedCycleInfo.Info.StartTimeUTC,
                    StartTime = unmanagedCycleInfo.Info.StartTimeUTC,
                    Workstation = unmanagedCycleInfo.Info.Workstation,
                    NumOfLicenses = 1,
                    Handle = unmanagedCycleInfo.Info.ProcessID,
                    ParentLicense = new License()
                    {
                        ID = featureStatistics.LicenseId
                    },
                    OutputExecutionTimeUtc = unmanagedCycleInfo.Info.StartTimeUTC,
                    CreationSource = Enums.HistoricSessionCreationSource.UnmanagedProcess
                };

                // A failure for one process is logged and the loop continues with the next one.
                try
                {
                    AddUnmanagedUsage(usage, featureStatistics, executionContext);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Takes a lock named from user, workstation, start time, license ID and handle, checks the
        /// database again for an existing current usage, and only then inserts and commits.
        /// Afterwards it adds the usage to this request's sessions and raises the cached statistics
        /// by the usage's license count. Errors are logged and not rethrown.
        /// </summary>
        private void AddUnmanagedUsage(LicenseInUseHS usage, FeatureStatistics featureStatistics, ExecutionContext executionContext)
        {
            var usagesRepository = new LicenseInUseRepository(CustomerName);
            string name = GetUnmanagedUsageAddingLockName(usage);
            UnmanagedUsageAddingLocker.LockRunAndFreeLock(name, () =>
            {
                try
                {
                    using (var session = SessionProducer.Instance.OpenSession(CustomerName))
                    using (var transaction = session.BeginTransaction())
                    {
                        // The recheck inside the lock covers another handler having inserted the
                        // same usage after this request loaded its sessions.
                        var currentUnmanagedExists = usagesRepository.CurrentUnmanagedExists(usage, session);
                        if (!currentUnmanagedExists)
                        {
                            usagesRepository.Add(session, usage);
                            transaction.Commit();
                            // Runs only after the commit, so the in-memory session never refers to
                            // a row that was not stored.
                            AddUsageToExecutionContext(executionContext, featureStatistics, usage);
                            Context.CustomerMapper.CustomerFeaturesStatisticsCache.RefreshFeatureStatistics(featureStatistics.LicenseId, usage.NumOfLicenses, Logger);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormatEx($"Error adding usage for unmanaged process: [{usage}]", ex);
                }
            });
        }

        /// <summary>
        /// Builds a session header from the stored usage and the feature statistics, so fake
        /// processes in the same message can match it. It relies on the insert having assigned
        /// usage.ID and the user's ID; Value throws InvalidOperationException if either is null.
        /// </summary>
        private static void AddUsageToExecutionContext(ExecutionContext executionContext, FeatureStatistics featureStatistics, LicenseInUseHS usage)
        {
            // Enum.Parse throws ArgumentException if the statistics license type is not a
            // LicenseTypes name.
            var newUsage = new CurrentSessionHeader()
            {
                CurrentIdleTime = usage.CurrentIdleTime,
                FeatureDupGroup = featureStatistics.DupGroup,
                IdleTime = usage.IdleTime,
                LicenseID = featureStatistics.LicenseId,
                LicenseName = featureStatistics.FeatureName,
                LicenseType = (LicenseTypes)Enum.Parse(typeof(LicenseTypes), featureStatistics.LicenseType),
                LicenseUserID = usage.LicenseUser.ID.Value,
                LmType = LMPluginsManager.LicenseServerTypeUnmanaged.Type,
                PackageID = featureStatistics.PackageID,
                ServerDescription = featureStatistics.Server,
                ServerID = featureStatistics.LicenseServerId,
                SessionID = usage.ID.Value,
                StartTime = usage.StartTime,
                Vendor = featureStatistics.Vendor,
                Version = featureStatistics.Version,
                Workstation = usage.Workstation,
                Handle = usage.Handle
            };

            executionContext.CurrentSessions.Add(newUsage);
        }

        /// <summary>
        /// Reconciles the stored products with the reported ones by product name. A stored product
        /// with a match among new products flagged '1' is kept, takes the new parent license if it
        /// had none, and the match's flag is cleared. Stored products without a match are removed.
        /// New products still flagged are attached. For example, stored A and B with new A and C
        /// give A kept, B removed and C added.
        /// </summary>
        private void UpdateProcessProductsInDB(AgentProcess existingProcessInDB, AgentProcess newProcess)
        {
            Logger.DebugFormat("Updating products for process in db for process id: {0} name: [{1}]. Message process products: [{2}] ", newProcess.ProcessID, newProcess.ProcessName, string.Join(", ", newProcess.Products?.Select(p => p.ProductName)));

            List<ProcessProduct> productsToDelete = new List<ProcessProduct>();
            foreach (var product in existingProcessInDB.Products)
            {
                // Matches only flagged products, so one new product can be consumed by at most one
                // stored product.
                var productSame = newProcess.Products?.Where(pr => pr.ProductName == product.ProductName && pr.UpdateFlag == '1').FirstOrDefault();
                if (productSame != null)
                {
                    Logger.DebugFormat("Found matching product name in db: {0} for received process", product.ProductName);
                    if (product.ParentLicense == null)
                    {
                        product.ParentLicense = productSame.ParentLicense;
                    }
                    // Clearing the flag marks the new product as consumed, so the final loop does
                    // not add it again.
                    productSame.UpdateFlag = '0';
                }
                else
                {
                    // Removals are collected first, because removing from
                    // existingProcessInDB.Products during the foreach would invalidate the
                    // enumerator.
                    productsToDelete.Add(product);
                    Logger.DebugFormat("Product {0} does not exist in new list - Remove from DB", product.ProductName);
                }
            }
            if (!productsToDelete.IsNullOrEmpty())
            {
                foreach (var product in productsToDelete)
                {
                    existingProcessInDB.Products.Remove(product);
                }
            }

            if (newProcess.Products != null)
            {
                foreach (var product in newProcess.Products)
                {
                    if (product.UpdateFlag.IsTrue())
                    {
                        Logger.Info($"New product {product.ProductName} was added to process {newProcess.ProcessName} on workstation {newProcess.Workstation}");
                        // The parent is reassigned to the stored process, so the product is saved
                        // under the existing row.
                        product.ParentProcess = existingProcessInDB;
                        existingProcessInDB.Products.Add(product);
                    }
                }
            }
        }

        /// <summary>
        /// Per-product idle computation, marked Obsolete. For each session of each licensed
        /// product, it derives the idle time remaining after the session start, keeps or splits
        /// stored idle intervals under a per-session lock, and writes current and total idle time
        /// when they changed. It runs only when actual usage or active agent is licensed.
        /// </summary>
        [Obsolete]
        private void HandleIdleTimes(AgentProcess process, MonitoredProcess processProfile, ExecutionContext executionContext)
        {
            if (LicensingManager.IsActualUsageLicensed || LicensingManager.IsActiveAgentLicensed)
            {
                var idleRepository = new SessionIdleTimeRepository(CustomerName);
                var ulRepository = new LicenseInUseRepository(CustomerName);

                var agentProcessrepository = new AgentProcessRepository(CustomerName, Logger);

                foreach (var procProduct in process.Products)
                {
                    if (procProduct.ParentLicense == null)
                    {
                        Logger.WarnFormat("The product {0} doesn't have parent license, probably because it is not monitored. Idle times tracking is skipped.", procProduct.ProductName);
                        continue;
                    }

                    // Both values reset for each product, so the carry-over between sessions
                    // applies only within one product's session list.
                    double latestIdle = 0;
                    DateTime? idlePassedEndedOn = null;

                    foreach (var licInUse in procProduct.ProductCurrentSessions.OrEmpty())
                    {
                        bool thereIsNewIdle = false;
                        // Sessions are walked in list order. When a session starts after the
                        // previous reference time, latestIdle is reduced by the gap, or set to 0
                        // if the gap is at least as large, and the reference moves to that
                        // session's start.
                        if (idlePassedEndedOn == null || idlePassedEndedOn < licInUse.StartTime)
                        {
                            if (idlePassedEndedOn != null)
                            {
                                double deltaSeconds = (licInUse.StartTime.Value - idlePassedEndedOn.Value).TotalSeconds;
                                if (latestIdle > deltaSeconds)
                                {
                                    latestIdle -= deltaSeconds;
                                }
                                else
                                {
                                    latestIdle = 0;
                                }
                            }
                            idlePassedEndedOn = licInUse.StartTime;
                        }

                        // Loaded once per session and reused below for the latest start, the
                        // overlap check and the total.
                        IList<SessionIdleTime> sessionIdles = idleRepository.GetSessionIdleTimes(licInUse.SessionID, false);
                        // Interval history needs both the profile's tracking flag and actual usage
                        // licensing; current idle is handled below either way.
                        if (CharBool.IsTrue(processProfile.TrackIdleTimes) && LicensingManager.IsActualUsageLicensed)
                        {
                            DateTime? latestIdleSessionStartTime = idleRepository.GetLatestStartTime(sessionIdles);
                            if (latestIdleSessionStartTime != null)
                            {
                                // A stored interval starting after the reference time moves the
                                // reference forward and cuts latestIdle by the difference, never
                                // below 0.
                                if (latestIdleSessionStartTime > idlePassedEndedOn)
                                {
                                    latestIdle = latestIdle - (latestIdleSessionStartTime.Value - idlePassedEndedOn.Value).TotalSeconds;
                                    idlePassedEndedOn = new DateTime?(latestIdleSessionStartTime.Value);
                                    if (latestIdle < 0)
                                    {
                                        latestIdle = 0;
                                    }

                                    Logger.InfoFormat("Found idle session with later end time, changing idle start time to {0} and idle time to {1}", idlePassedEndedOn.Value.ToString("G"), latestIdle);
                                }
                            }
                            // Milliseconds are dropped, so 10:00:00.450 becomes 10:00:00.000. If
                            // the result then equals the session start, it moves one minute later,
                            // to 10:01:00.
                            idlePassedEndedOn = new DateTime?(idlePassedEndedOn.Value.AddMilliseconds(-idlePassedEndedOn.Value.Millisecond));
                            if (idlePassedEndedOn == licInUse.StartTime)
                            {
                                idlePassedEndedOn = new DateTime?(idlePassedEndedOn.Value.AddMinutes(1.0));
                            }
                            // Idle of 0, or below the profile's minimum inactivity in minutes
                            // times 60, is not stored; a missing total is only set to 0.
                            if (latestIdle == 0 || latestIdle < (processProfile.MinInacivityTimeInMinutes * 60))
                            {
                                if (licInUse.IdleTime == null)
                                {
                                    licInUse.IdleTime = 0;
                                    thereIsNewIdle = true;
                                }
                            }
                            else
                            {
                                IList<SessionIdleTime> overlappingSessions;
                                // The lock comes from this instance's Locker, so the overlap check
                                // and the insert are serialized per session ID within this
                                // handler.
                                object @lock = GetUsageLock(licInUse.SessionID);
                                lock (@lock)
                                {
                                    overlappingSessions = idleRepository.GetOverlappingSessions(sessionIdles, idlePassedEndedOn.Value);
                                    // No overlap means a new interval from the reference time
                                    // lasting latestIdle seconds. It is also added to the local
                                    // list so the total below includes it.
                                    if (overlappingSessions.IsNullOrEmpty())
                                    {
                                        Logger.InfoFormat("Adding new idle session for user: {0} on workstation: {1} for feature: {2} idle from: {3}, idle time: {4}", executionContext.UserHeader.UserName, licInUse.Workstation, licInUse.LicenseName, idlePassedEndedOn.Value.ToString("G"), latestIdle);
                                        var newSessionIdle = new SessionIdleTime()
                                        {
                                            StartIdleUtc = idlePassedEndedOn.Value,
                                            EndIdleUtc = idlePassedEndedOn.Value.AddSeconds(latestIdle),
                                        };

                                        idleRepository.Add(newSessionIdle);
                                        sessionIdles.Add(newSessionIdle);
                                    }
                                }

                                if (!overlappingSessions.IsNullOrEmpty())
                                {
                                    // More than one overlapping interval is ambiguous. The session
                                    // is skipped entirely, including the current idle update
                                    // further down.
                                    if (overlappingSessions.Count > 1)
                                    {
                                        Logger.ErrorFormat("Skipping idle time update since multiple overlapping idle sessions found for user: {0} on workstation: {1} for feature: {2} idle from: {3}, idle time: {4}", executionContext.UserHeader.UserName, licInUse.Workstation, licInUse.LicenseName, idlePassedEndedOn.Value.ToString("G"), latestIdle);
                                        continue;
                                    }
                                    var sessionIdle = overlappingSessions.First();
                                    // The same start extends the existing interval; a different
                                    // start ends it at the new reference time.
                                    if (sessionIdle.StartIdleUtc == idlePassedEndedOn.Value)
                                    {
                                        sessionIdle.EndIdleUtc = sessionIdle.StartIdleUtc.AddSeconds(latestIdle);
                                        Logger.InfoFormat("Updating existing idle session starting on: {3:G}, ending on {4:G} for user: {0} on workstation: {1} for feature: {2}", executionContext.UserHeader.UserName, licInUse.Workstation, licInUse.LicenseName, idlePassedEndedOn.Value, sessionIdle.EndIdleUtc);
                                    }
                                    else
                                    {
                                        sessionIdle.EndIdleUtc = idlePassedEndedOn.Value;
                                        Logger.InfoFormat("Splitting idle session, updating existing session, starting on: {3:G}, ending on {4:G} for user: {0} on workstation: {1} for feature: {2}", executionContext.UserHeader.UserName, licInUse.Workstation, licInUse.LicenseName, sessionIdle.StartIdleUtc, sessionIdle.EndIdleUtc);
                                        Logger.InfoFormat("Adding new idle session for user: {0} on workstation: {1} for feature: {2} idle from: {3}, idle time: {4}", executionContext.UserHeader.UserName, licInUse.Workstation, licInUse.LicenseName, idlePassedEndedOn.Value.ToString("G"), latestIdle);
                                        var newSessionIdle = new SessionIdleTime();
                                        newSessionIdle.StartIdleUtc = idlePassedEndedOn.Value;
                                        newSessionIdle.EndIdleUtc = idlePassedEndedOn.Value.AddSeconds(latestIdle);
                                    }
                                }
                                Logger.DebugFormat("Computing total idle time for session id: {0}", licInUse.SessionID);
                                // The total is recomputed from every interval in the local list,
                                // and written only if it changed.
                                double totalSessionIdle = idleRepository.GetTotalSessionIdleTime(sessionIdles);
                                Logger.DebugFormat("Total idle time for session id: {0} is: {1}", licInUse.SessionID, totalSessionIdle);

                                if (licInUse.IdleTime != totalSessionIdle)
                                {
                                    thereIsNewIdle = true;
                                    licInUse.IdleTime = totalSessionIdle;
                                }
                            }
                        }
                        else
                        {
                            Logger.Info("Process: " + processProfile.ProcName + " [Vendor: " + processProfile.Vendor + "] is not configured to track idle times or not licensed for it.");
                        }

                        // The current idle is written even when interval tracking is off or not
                        // licensed.
                        if (licInUse.CurrentIdleTime != latestIdle)
                        {
                            licInUse.CurrentIdleTime = latestIdle;
                            thereIsNewIdle = true;
                        }

                        if (thereIsNewIdle)
                        {
                            // The same per-session lock as above also guards the usage row update.
                            object @lock = GetUsageLock(licInUse.SessionID);
                            lock (@lock)
                            {
                                ulRepository.UpdateIdleTime(licInUse.SessionID, licInUse.CurrentIdleTime, licInUse.IdleTime);
                            }
                        }
                    }
                    if (procProduct.ProductCurrentSessions.IsNullOrEmpty())
                    {
                        Logger.WarnFormat("No license found for product: {0}", procProduct.ProductName);
                    }
                }
            }
            else
            {
                Logger.Info("Process: " + processProfile.ProcName + " [Vendor: " + processProfile.Vendor + "] is not licensed to track idle times.");
            }
        }

        /// <summary>
        /// With two or more processes, common idle exists only if all of them are idle, and it
        /// comes from the process whose idle began latest. Any process that is not idle resets the
        /// values to 0 and null and stops the loop. For example, idle from 10:00 for 900 seconds
        /// and from 10:05 for 600 seconds give 600 seconds from 10:05. With zero or one process,
        /// the cycle info's own values are used.
        /// </summary>
        private static void FindCommonIdleTimeForProcesses(ProcessCycleInfo info, ref double idleTime, ref DateTime? idleStartTimeUTC, List<AgentProcess> filtered)
        {
            if (filtered != null && filtered.Count > 1)
            {
                foreach (var p in filtered)
                {
                    if (p.IdleStartTimeUTC == null)
                    {
                        // if at least one process is not idle this means we do not have common idle time and should ignore idle time from CycleInfoMessage
                        idleTime = 0;
                        idleStartTimeUTC = null;
                        break;
                    }
                    else if (idleStartTimeUTC == null || p.IdleStartTimeUTC > idleStartTimeUTC)
                    {
                        idleTime = p.IdleTime;
                        idleStartTimeUTC = p.IdleStartTimeUTC;
                    }
                }
            }
            else
            {
                idleTime = info.IdleTime;
                idleStartTimeUTC = info.IdleStartTimeUTC;
            }
        }

        /// <summary>
        /// Maps the session to filters. An unmanaged session matches by process ID in Handle. No
        /// dup group, or any group not listed, means same workstation and user. User means the same
        /// user on any workstation, and None means the same workstation for any user. UserHost
        /// applies no filter, which still limits matches to the one user whose processes were
        /// loaded.
        /// </summary>
        private static IList<AgentProcess> GetAgentProcesses(UserHeader userHeader, string workstation,
            FLEXlmDupGroup? dupGroup, ListOfAgentProcesses listOfAgentProcesses, CurrentSessionHeader usedLicense)
        {
            // Checked before the dup group, because unmanaged sessions carry the process ID in
            // Handle instead of relying on grouping.
            if (usedLicense.LmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type)
            {
                return listOfAgentProcesses.GetByAttributes(usedLicense.Handle);
            }

            if (!dupGroup.HasValue)
            {
                return listOfAgentProcesses.GetByAttributes(workstation, userHeader);
            }

            if (dupGroup.Value == FLEXlmDupGroup.User)
            {
                return listOfAgentProcesses.GetByAttributes(null, userHeader);
            }

            if (dupGroup.Value == FLEXlmDupGroup.None)
            {
                return listOfAgentProcesses.GetByAttributes(workstation, null);
            }

            if (dupGroup.Value == FLEXlmDupGroup.UserHost)
            {
                return listOfAgentProcesses.GetByAttributes(null, null);
            }

            return listOfAgentProcesses.GetByAttributes(workstation, userHeader);
        }

        /// <summary>
        /// Sends an HTML idle-process alert only when both e-mail alert settings are on and no
        /// alert for this host and process name was sent recently. The sent record is stored only
        /// from the success callback, so a failed send can be retried on a later cycle. Sending
        /// runs on the thread pool and is not awaited, so this handler does not wait for the mail
        /// server.
        /// </summary>
        private void SendEmailNotice(AgentProcess process, ActiveAgentUserHeader activeAgentUser)
        {
            if (activeAgentUser == null)
            {
                throw new ArgumentNullException(nameof(activeAgentUser));
            }

            ComputerHeader computer = activeAgentUser.Computer;
            int numOfMinutesForAlert;
            if (ConfigService.GetBool("send_email_alerts") && ConfigService.GetBool("send_performance_improvement"))
            {
                // ensure alert was not already sent
                var jalderenMessageRepository = new JALDERENMessageRepository(CustomerName);
                // The recent-alert check keys on hostname and process name with a null user,
                // matching the record written on success.
                if (jalderenMessageRepository.SentMessageRecently(computer.Hostname, null, process.ProcessName, Enums.JALDERENMessageTypes_Obsolete.IdleProcess))
                {
                    Logger.Info($"Message regarding station: {computer.Hostname} process: {process.ProcessName} was already sent recently. Alert will not be sent again");
                    return;
                }

                // Product names are deduplicated while keeping their first-seen order for the
                // alert body.
                var processProductNamesPerAgentProcess = new List<string>();
                foreach (var pProd in process.Products)
                {
                    if (!processProductNamesPerAgentProcess.Contains(pProd.ProductName))
                        processProductNamesPerAgentProcess.Add(pProd.ProductName);
                }

                var emailSettings = ConfigService.GetEmailSettings();
                var mailSettings = new MailServerSettings { Host = emailSettings.Server, Port = emailSettings.Port, UserName = emailSettings.User, Password = emailSettings.Password, EnableSsl = emailSettings.UseSSL };
                var mSender = MailWorker.GetMailWorker(mailSettings);

                var sbSubject = new StringBuilder("BravaTia LT Alert - Workstation \"");
                sbSubject.Append(computer.Hostname);
                sbSubject.Append("\" has an idle process - ACTION NEEDED");

                // The user idle value divided by 60 and converted to an int is shown as whole
                // minutes in the body.
                numOfMinutesForAlert = Convert.ToInt32((activeAgentUser.UserIdleTime / 60));
                var sbBody = new StringBuilder("<h3>BravaTia LT Alert - Workstation \"");
                sbBody.Append(computer.Hostname);
                sbBody.Append("\" has an idle process</h3><br><p>" +
                    "<U>Idle time</U>: more than ");
                sbBody.Append(numOfMinutesForAlert.ToString());
                sbBody.Append(" minutes.</p><p><U>Process is engaging the following products</U>: ");
                sbBody.Append(String.Join(",", processProductNamesPerAgentProcess.ToArray()));
                sbBody.Append("</p><p><U>Action needed</U>: releasing the products is advisable.</p>");

                // Both handlers are attached before sending, so either outcome is logged; the
                // success handler also records the alert.
                mSender.OnMailError += (m) =>
                {
                    this.Logger.ErrorFormat("Failed sending mail to: {0}, description: {1}", emailSettings.To, m);
                };

                mSender.OnMailSuccess += () =>
                {
                    var jalderenMessage = new JALDERENMessage()
                    {
                        Hostname = computer.Hostname,
                        MessageUser = null,
                        FeatureName = process.ProcessName,
                        MessageType = Enums.JALDERENMessageTypes_Obsolete.IdleProcess,
                        DeliveryTime = DateTime.Now
                    };

                    jalderenMessageRepository.Add(jalderenMessage);

                    this.Logger.Info($"Email notice was sent to: {emailSettings.To}. Subject: {sbSubject.ToString()}");
                };

                // Task.Run with an async lambda is not observed here, so any exception from
                // sending does not reach this handler.
                Task.Run(() => mSender?.SendMailAsync(new MailParameters()
                {
                    From = emailSettings.From,
                    To = emailSettings.To,
                    Subject = sbSubject.ToString(),
                    Msg = sbBody.ToString()
                }));
            }
        }



        /// <summary>
        /// Appends a release message for the first product's license only when the license manager
        /// removal succeeded. When it fails, the agent gets no release instruction.
        /// </summary>
        private void RemoveLicInLM(AgentProcess process, XmlUlmContext messageContext)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            if (messageContext == null)
            {
                throw new ArgumentNullException(nameof(messageContext));
            }

            if (LMRemove(process))
            {
                var product = process.Products[0];

                XMLBuilder.AppendReleaseProcessMessage(messageContext,
                                                        process.ProcessID,
                                                        process.ProcessName,
                                                        product.ParentLicense.Name,
                                                        product.ParentLicense.Version,
                                                        product.ParentLicense.ParentServerHeader.ParentServerDescription,
                                                        extensionInfo: null);
            }
        }

        /// <summary>
        /// Collects the process's session headers. If any of them is a package session (PackageID
        /// 0), only sessions with a null PackageID and components whose PackageID is one of those
        /// packages' LicenseIDs are kept. For example, package P with LicenseID 7 and PackageID 0,
        /// C1 with PackageID 7, S with null and C2 with PackageID 9 leave C1 and S. Each kept
        /// header gets the process user's ID, and the method returns the removal result, or false
        /// when there is nothing.
        /// </summary>
        private bool LMRemove(AgentProcess process)
        {
            var result = false;
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            var licInUseHeaders = process.Products.Where(item => item.ProductCurrentSessions != null).SelectMany(item => item.ProductCurrentSessions).ToList();
            if (licInUseHeaders.Count > 0)
            {
                // The set holds the LicenseIDs of package sessions, used as PackageID values
                // below.
                var packageIDs =
                    licInUseHeaders.Where(liu => liu.PackageID == 0).Select(liu => liu.LicenseID).ToHashSet();
                if (packageIDs.Count > 0)
                {
                    licInUseHeaders = licInUseHeaders.Where(liu => liu.PackageID == null || packageIDs.Contains(liu.PackageID.Value)).ToList();
                }

                // The user ID is stamped on every header before the removal call, overwriting any
                // value it held.
                licInUseHeaders.ForEach(liu => liu.LicenseUserID = process.ProcessUser.ID.Value);

                result = Context.CustomerMapper.LmUtils.RemoveLicenseList(licInUseHeaders, Logger);

            }
            else
            {
                Logger.InfoFormatEx($"No licenses found to be removed for process ID: {process.ProcessID} Name: {process.ProcessName}");
            }

            return result;
        }

        /// <summary>
        /// Finds the first enabled procedure template that lists this process's profile and removes
        /// this process's procedures that exceeded the TTL from the shared list. If none remains
        /// for the process ID and workstation, it starts a new procedure: it moves to the first
        /// active NoWait step and sends it, or raises a console alert when there is none. Without a
        /// matching template nothing is started.
        /// </summary>
        private void ProcedureInitForProcess(AgentProcess aProcess, XmlUlmContext messageContext, ExecutionContext executionContext)
        {
            if (aProcess == null)
            {
                throw new ArgumentNullException(nameof(aProcess));
            }

            if (messageContext == null)
            {
                throw new ArgumentNullException(nameof(messageContext));
            }

            if (executionContext == null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            var monitoredProcess = executionContext.GetMonitoredProcessByName(aProcess.ProcessName);
            AgentProcedureTemplate aProcedureTemplate = null;
            var agentProcedureTemplateRepository = new AgentProcedureTemplateRepository(CustomerName);
            var agentProcedures = agentProcedureTemplateRepository.GetAllEnabled();
            
            Logger.InfoFormatEx($"Looking for Agent Procedure for monitored process: {monitoredProcess.ProcName}");
            // Templates are tried in repository order and the first match wins.
            foreach (var procedure in agentProcedures)
            {
                if (procedure.Processes.Select(p => p.ID).Contains(monitoredProcess.ID))
                {
                    Logger.InfoFormatEx($"Found Agent Procedure: {procedure.Name} for Monitored Process: {monitoredProcess.ProcName}");
                    aProcedureTemplate = procedure;
                    break;
                }
            }

            // Procedures are keyed by process ID and workstation, compared case-insensitively; the
            // process name is not part of the key.
            var pProcedures = VO.AgentProcedure.Procedures.FindAll(ap => ap.Process.ProcessID == aProcess.ProcessID  
                    && string.Equals(ap.Process.Workstation, aProcess.Workstation, StringComparison.OrdinalIgnoreCase));
            if (pProcedures.Count > 0)
            {
                Logger.InfoFormatEx($"Found already running procedure for procId: {aProcess.ProcessID} procName: {aProcess.ProcessName}");

                // For example, with a TTL of 30 minutes, procedures started more than 30 minutes
                // ago are dropped, so a procedure that never finishes does not block a new one
                // indefinitely.
                DateTime oldProcTime = DateTime.UtcNow.AddMinutes(-VO.AgentProcedure.AgentProcedureTTLMinutes);
                var oldProcedures = pProcedures.FindAll(ap => ap.StartedAt < oldProcTime);
                if (oldProcedures.Count > 0)
                {
                    foreach (var oldProcedure in oldProcedures)
                    {
                        // remove procedure that are running for too long
                        VO.AgentProcedure.Procedures.Remove(oldProcedure);
                    }
                }
            }

            // Rechecked after the cleanup, so only procedures still within the TTL block a new
            // start.
            var pProcAlreadyExists = VO.AgentProcedure.Procedures.Any(ap => ap.Process.ProcessID == aProcess.ProcessID 
                && string.Equals(ap.Process.Workstation, aProcess.Workstation, StringComparison.OrdinalIgnoreCase));

            if (aProcedureTemplate != null && !pProcAlreadyExists)
            {
                var agProcedure = new VO.AgentProcedure()
                {
                    Template = aProcedureTemplate,
                    CurrentStep = 0,
                    Process = aProcess,
                    ProcedureState = AgentStepState.Waiting,
                    StartedAt = DateTime.UtcNow,
                    Summary = ""
                };

                // Added to the shared list before any step is sent. ProcedureUpdateForProcess,
                // reached directly for a LicenseManager first step, must be able to find it.
                VO.AgentProcedure.Procedures.Add(agProcedure);

                Logger.DebugFormatEx($"Procedure of Template: {agProcedure.Template.Name} Process: {aProcess.ProcessName}:{aProcess.ProcessID} Created ++++");

                // Walks forward from step 0 to the first step that is active and has the NoWait
                // prerequisite. The end test compares the step's Ordinal, not CurrentStep, with
                // the last index, so steps must be stored with Ordinal equal to their list
                // position.
                var aStep = agProcedure.Template.Steps[agProcedure.CurrentStep];
                while (aStep.Active != '1' || aStep.Prereq != AgentStepPrereq.NoWait)
                {
                    if (aStep.Ordinal < agProcedure.Template.Steps.Count - 1)
                    {
                        agProcedure.CurrentStep++;
                        aStep = agProcedure.Template.Steps[agProcedure.CurrentStep];

                    }
                    else
                    {
                        // No usable first step: an alert is raised and the loop stops. The
                        // procedure stays in the list as Waiting until the TTL cleanup removes it.
                        string msg = string.Format("Error in Agent Procedure: {0} Process: {1}:{2} - not found enabled first step of NOWAIT. Procedure will not be executed", agProcedure.Template.Name, aProcess.ProcessName, aProcess.ProcessID);
                        var consoleAlertRepository = new ConsoleAlertRepository(CustomerName);
                        consoleAlertRepository.Add(new ConsoleAlert()
                        {
                            AlertTitle = msg,
                            DeliveryTimeUTC = DateTime.UtcNow,
                            Severity = "Alert",
                            Source = Enums.AlertSource.Agent
                        });
                        Logger.Debug(msg);
                        break;
                    }
                }

                // Tested again because the loop also ends through the alert branch on a step that
                // does not qualify.
                if (aStep.Active == '1' && aStep.Prereq == AgentStepPrereq.NoWait)
                {
                    BuildStepMessage(aProcess, agProcedure, aStep, messageContext);
                    agProcedure.CurrentStepState = AgentStepState.Waiting;
                    Logger.DebugFormatEx($"Step [{aStep.Ordinal} : {aStep.Kind}] Process [{agProcedure.Process.ProcessName}:{aProcess.ProcessID}] is waiting for result....\r\n");
                    return;
                }
            }
            else if (pProcAlreadyExists)
            {
                Logger.WarnFormatEx($"Found already running procedure for procId: {aProcess.ProcessID} procName: {aProcess.ProcessName}. Procedure will not be run");
            }
        }

        /// <summary>
        /// Returns true when the document's directory equals a configured no-save directory,
        /// compared case-insensitively after trimming the configured path; subdirectories do not
        /// match. For example, C:\Proj\a.txt has directory C:\Proj, which matches a configured "
        /// c:\proj " but not C:\. Any exception, such as one caused by a null path, gives false.
        /// </summary>
        private bool IsDocumentPathInNoSaveDirectoryList(string docPath)
        {
            bool retVal = false;
            try
            {
                // An empty or whitespace path skips the check and is logged, and the result stays
                // false.
                if (docPath.Trim() != "")
                {
                    string dirName = Path.GetDirectoryName(docPath);
                    Logger.Debug("Checking if document in path: " + docPath + " located in directory " + dirName + " should be saved");

                    IList<ConfigDontSave> dirsList = Context.CustomerMapper.DoNotSaveDirectoryList;
                    if (dirsList != null)
                    {
                        foreach (ConfigDontSave dirItem in dirsList)
                        {
                            if (dirItem.DirPath != null && dirName.ToLower() == dirItem.DirPath.Trim().ToLower())
                            {
                                Logger.Debug($"Project {docPath} will not be saved before closing");
                                retVal = true;
                                break;
                            }
                        }
                    }
                }
                else
                    Logger.Info("Document path is empty. Agent is probably older than server. \"No Save\" directory property can not be applied to this document");
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot check if document is in \"No Save\" directory", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Appends one agent script message for the step. Kill and suspend send a command with the
        /// target process. Release lists each process in ReleaseTarget. A custom script is sent
        /// only when licensed, after its placeholders are filled. A LicenseManager step releases at
        /// the license manager directly and passes its result straight to
        /// ProcedureUpdateForProcess, which may append the next step's message by calling back into
        /// this method.
        /// </summary>
        private void BuildStepMessage(AgentProcess aProcess, VO.AgentProcedure procedure, AgentStep step, XmlUlmContext messageContext)
        {
            XmlUlmContext.XmlMessage AddAgentCommandStep(string command, bool isShellScript)
            {
                // Shell commands are wrapped in an execution script and encrypted; plain commands,
                // like suspend, are sent unchanged. The runat attribute is RunScriptAt as an int,
                // or 0 when it is unset.
                var scriptCommand = isShellScript ? AgentScriptEncryptor.Encrypt(AgentScriptProvider.CreateExecutionScript(command)) : command;
                var messageElem = messageContext.Ulm.AddMessage(BravaTia.Shared.Enums.MessageTypes.AgentScript);
                messageElem.SetAttribute("machineprocid", aProcess.ProcessID)
                    .SetAttribute("kind", "command")
                    .SetAttribute("agentprocessid", (object)aProcess.ID);
                messageElem.SetAttribute("runat", step.RunScriptAt.HasValue ? (int)step.RunScriptAt.Value : 0);
                messageElem.AddScript(scriptCommand);
                return messageElem;
            }

            void AddTargetProcess(XmlUlmContext.XmlMessage message1, AgentProcess agentProcess)
            {
                // Target data comes from the first product's parent license, which ValidateProcess
                // ensures exists for stored processes.
                var product = agentProcess.Products.First();
                message1.AddItem("TARGET").SetAttribute("process_id", agentProcess.ProcessID)
                            .SetAttribute("process_name", agentProcess.ProcessName)
                            .SetAttribute("feature", product.ParentLicense.Name)
                            .SetAttribute("version", product.ParentLicense.Version)
                            .SetAttribute("lmserver", product.ParentLicense.ParentServerHeader.ParentServerDescription);
            }

            if (aProcess == null)
            {
                throw new ArgumentNullException(nameof(aProcess));
            }

            if (procedure == null)
            {
                throw new ArgumentNullException(nameof(procedure));
            }

            if (step == null)
            {
                throw new ArgumentNullException(nameof(step));
            }

            Logger.InfoFormat("BuildStepMessage for aProcess:{0}, procedure:{1}, step:{2}",
                aProcess.ProcessName, procedure.Template.Name, step.Ordinal);
            switch (step.Kind)
            {
                case AgentStepKind.AgentKill:
                    Logger.Debug("BuildStepMessage - Send Kill to Agent");
                    // The /T flag of taskkill also ends child processes, and /F forces
                    // termination.
                    var killMessage = AddAgentCommandStep("taskkill /T /F /pid " + aProcess.ProcessID, true);
                    AddTargetProcess(killMessage, procedure.Process);
                    break;
                case AgentStepKind.AgentSuspend:
                    Logger.Debug("BuildStepMessage - Send Suspend to Agent");
                    var suspendMessage = AddAgentCommandStep("suspend /pid " + aProcess.ProcessID, false);
                    AddTargetProcess(suspendMessage, procedure.Process);
                    break;
                case AgentStepKind.AgentRelease:
                    Logger.Debug("BuildStepMessage - Send Release Process to Agent");
                    var releaseMessage = messageContext.Ulm.AddMessage(BravaTia.Shared.Enums.MessageTypes.AgentScript);
                    releaseMessage.SetAttribute("machineprocid", aProcess.ProcessID)
                        .SetAttribute("kind", "release");
                    // ReleaseTarget is set by a LicenseManager step, so a release step normally
                    // follows one.
                    foreach (var p in procedure.ReleaseTarget.OrEmpty())
                    {
                        AddTargetProcess(releaseMessage, p);
                    }

                    break;
                case AgentStepKind.AgentScript:
                    // An unlicensed script step returns before any message is added, and the
                    // procedure keeps waiting on this step.
                    if (!LicensingManager.IsCustomCommandsLicensed)
                    {
                        Logger.Info("Agents Scripts are not licensed and will be ignored.");
                        return;
                    }

                    Logger.DebugFormatEx($"BuildStepMessage -AgentScript - Send script: <{step.ScriptInfo}> run at: <{step.RunScriptAt.ToString()}>  to Agent");
                    var scriptMessage = AddAgentCommandStep(FormatStepParams(aProcess, step.ScriptInfo), true);
                    AddTargetProcess(scriptMessage, procedure.Process);
                    break;
                case AgentStepKind.LicenseManager:
                    Logger.Debug("Send request to License Manager via Broker");
                    // NOTE : implemented for a single process since we currently support only one file per procedure, 
                    // overall it is know that broker can handle multiple processes, just in case we increase procedure to support multiple processes in the future
                    string tResult = LMRemove(aProcess) ? "OK" : "ERROR";
                    // The released process becomes the target of a later AgentRelease step. The OK
                    // or ERROR result is then applied as a broker answer, with no round trip to
                    // the agent.
                    procedure.ReleaseTarget = new List<AgentProcess>() { aProcess };
                    ProcedureUpdateForProcess(aProcess, "broker", tResult, messageContext);
                    break;
                default:
                    // Any unknown step kind throws ArgumentOutOfRangeException; the exception
                    // leaves the handler that called this method.
                    throw new ArgumentOutOfRangeException(nameof(step.Kind), step.Kind, "Unprocessed kind of step");
            }
        }

        /// <summary>
        /// Replaces each {...} placeholder that contains pid with the process ID and each that
        /// contains procname with the process name; others stay as they are. For example, "kill
        /// {pid} {procname}" with 4321 and app.exe gives "kill 4321 app.exe". Because the test is
        /// Contains, "{mypid}" is replaced by the ID too.
        /// </summary>
        private string FormatStepParams(AgentProcess aProcess, string stepParams)
        {
            Logger.InfoFormat("FormatStepParams for aProcess:{0}, stepParams:[{1}]", aProcess.ProcessName, stepParams);
            // The lazy .*? pattern stops each match at the first closing brace, so adjacent
            // placeholders match separately.
            MatchCollection matches = Regex.Matches(stepParams, @"\{(.*?)\}");
            foreach(Match m in matches)
            {
                if(m.Value.Contains("pid"))
                {
                    stepParams = stepParams.Replace(m.Value, aProcess.ProcessID.ToString());
                }
                else if(m.Value.Contains("procname"))
                {
                    stepParams = stepParams.Replace(m.Value, aProcess.ProcessName);
                }
            }
            return stepParams;
        }

        /// <summary>
        /// Applies a step result to the waiting procedure for this process ID and workstation.
        /// Success is set for "OK", failure for any other value. Inactive following steps are
        /// skipped. The next active step is sent if its prerequisite allows; otherwise the
        /// procedure fails and a console alert is raised. Procedures that finished or failed are
        /// removed from the shared list.
        /// </summary>
        private void ProcedureUpdateForProcess(AgentProcess aProcess, string source, string update, XmlUlmContext messageContext)
        {
            if (aProcess == null)
            {
                throw new ArgumentNullException(nameof(aProcess));
            }

            if (messageContext == null)
            {
                throw new ArgumentNullException(nameof(messageContext));
            }

            Logger.InfoFormat("ProcedureUpdateForProcess. aProcess:{0}, source:{1}, update:{2}", aProcess.ProcessName, source, update);

            // Only a procedure in the Waiting state can receive a result; finished ones were
            // already removed.
            VO.AgentProcedure procedure = VO.AgentProcedure.Procedures.Find(ap =>
            ap.Process.ProcessID == aProcess.ProcessID 
            && string.Equals(ap.Process.Workstation, aProcess.Workstation, StringComparison.OrdinalIgnoreCase)
            && ap.ProcedureState == AgentStepState.Waiting);

            if (procedure != null)
            {
                Logger.InfoFormat("found procedure with CurrentStep:{0}", procedure.CurrentStep);
                var curStep = procedure.Template.Steps[procedure.CurrentStep];

                // The && operands bind first: the broker may answer only LicenseManager steps and
                // the agent only the other kinds, so a reply from the wrong side is ignored.
                if (source == "broker" && curStep.Kind == AgentStepKind.LicenseManager || source == "agent" && curStep.Kind != AgentStepKind.LicenseManager)
                {
                    procedure.CurrentStepState = update == "OK" ? AgentStepState.Success : AgentStepState.Fail;

                    procedure.Summary += $"Step[{procedure.CurrentStep}] Kind: {procedure.Template.Steps[procedure.CurrentStep].Kind}  Completed: {update}\n";
                    Logger.DebugFormat("Procedure Summary:{0}", procedure.Summary);

                    // Moves CurrentStep past inactive steps, so CurrentStep + 1 is the next active
                    // step or the end. For example, with steps 0 active, 1 inactive and 2 active,
                    // CurrentStep goes from 0 to 1, then step 2 is sent and CurrentStep becomes 2.
                    while (procedure.CurrentStep < procedure.Template.Steps.Count - 1 && !procedure.Template.Steps[procedure.CurrentStep + 1].Active.IsOne())
                    {
                        procedure.CurrentStep++;
                    }
                    // When no active step is left, the procedure is done and marked Success,
                    // whatever the result of the last step.
                    if (procedure.CurrentStep < procedure.Template.Steps.Count - 1)
                    {
                        Logger.DebugFormat("Handle next step logic");
                        var nextStep = procedure.Template.Steps[procedure.CurrentStep + 1];
                        Logger.DebugFormat("nextStep:{0}", nextStep.Ordinal);
                        // && binds tighter than ||. WaitSuccess needs the previous step to
                        // succeed, while NoWait and WaitComplete always continue.
                        if (nextStep.Prereq == AgentStepPrereq.NoWait || nextStep.Prereq == AgentStepPrereq.WaitComplete || nextStep.Prereq == AgentStepPrereq.WaitSuccess && procedure.CurrentStepState == AgentStepState.Success)
                        {
                            // CurrentStep moves before the message is built, so a recursive
                            // LicenseManager update in BuildStepMessage sees the new step.
                            procedure.CurrentStep++;
                            curStep = nextStep;
                            BuildStepMessage(aProcess, procedure, curStep, messageContext);
                            procedure.CurrentStepState = AgentStepState.Waiting;
                            procedure.ProcedureState = AgentStepState.Waiting;
                            Logger.DebugFormat("Step [{0} : {1}] Process [{2}:{3}] is waiting....\r\n", curStep.Ordinal, curStep.Kind, procedure.Process.ProcessName, procedure.Process.ProcessID);
                        }
                        else
                        {
                            // Step failed							
                            procedure.ProcedureState = AgentStepState.Fail;
                            string msg = string.Format("Step [{0} : {1}] Process [{2}:{3}] Fail !!!\r\n", curStep.Ordinal, curStep.Kind, procedure.Process.ProcessName, procedure.Process.ProcessID);
                            var consoleAlertRepository = new ConsoleAlertRepository(CustomerName);
                            consoleAlertRepository.Add(new ConsoleAlert()
                            {
                                AlertTitle = msg,
                                DeliveryTimeUTC = DateTime.UtcNow,
                                Severity = "Alert",
                                Source = Enums.AlertSource.Agent
                            });
                            Logger.Error(msg);
                        }
                    }
                    else
                    {
                        // Procedure Done
                        Logger.DebugFormat("No more steps for Process [{0}:{1}] mark ProcedureState=Success ", procedure.Process.ProcessName, procedure.Process.ProcessID);
                        procedure.ProcedureState = AgentStepState.Success;
                    }
                    Logger.DebugFormat("Procedure of Template:[{0}]  Process:{1}:{2} ProcedureState:{3}", procedure.Template.Name, procedure.Process.ProcessName, procedure.Process.ProcessID, procedure.ProcedureState);
                    if (procedure.ProcedureState == AgentStepState.Fail || procedure.ProcedureState == AgentStepState.Success)
                    {
                        Logger.Debug($"Procedure of Template: {procedure.Template.Name}   Process: {procedure.Process.ProcessName}:{procedure.Process.ProcessID} {(procedure.ProcedureState == AgentStepState.Fail ? " FAIL\r\n" : " Success\r\n")}");
                    }
                }
                else
                {
                    Logger.DebugFormat("Procedure of Template: {0}   Source mismatch: {1}", procedure.Template.Name, source);
                }

                // Success and Fail are removed; a source mismatch keeps the procedure Waiting in
                // the list.
                if (procedure.ProcedureState != AgentStepState.Waiting)
                {
                    Logger.DebugFormat("Procedure of Template: {0}   Process: {1}:{2}   Status: {3} removed from list. Summary:\n {4}", procedure.Template.Name, aProcess.ProcessName, aProcess.ProcessID, procedure.ProcedureState, procedure.Summary);
                    VO.AgentProcedure.Procedures.Remove(procedure);
                }

            }
            else
            {
                Logger.DebugFormat("Process: {0}:{1} responded, NO Procedure found for it!\r\n", aProcess.ProcessName, aProcess.ProcessID);
            }
        }

        /// <summary>
        /// Get aggregated license info for the products of the given process
        /// </summary>
        /// <param name="process"></param>
        /// <param name="executionContext"></param>
        private void FillLicenseInfoForProcessProducts(AgentProcess process, ExecutionContext executionContext)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            if (executionContext == null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            if (process.Products.IsNullOrEmpty())
            {
                return;
            }

            // Sets the product's parent license from the first usage and keeps a copy of all the
            // usages. A null or empty list leaves the product as it is, so ValidateProcess later
            // drops it for having no license.
            void SetUsages(ProcessProduct product, IList<CurrentSessionHeader> usages)
            {
                if (!usages.IsNullOrEmpty())
                {
                    product.ParentLicense = new LicenseHeader()
                    {
                        ID = usages[0].LicenseID,
                        DupGroup = usages[0].FeatureDupGroup,
                        Name = usages[0].LicenseName,
                        ParentServerHeader = new ParentServerHeader()
                        {
                            ParentServerDescription = usages[0].ServerDescription,
                            ParentServerLmType = usages[0].LmType
                        },
                        Vendor = usages[0].Vendor,
                        Version = usages[0].Version
                    };

                    product.ProductCurrentSessions = new List<CurrentSessionHeader>(usages);
                }
            }

            var usageRepository = new LicenseInUseRepository(CustomerName);

            // The key is whether the process vendor matches the vendor constant in
            // VendorsRepository, ignoring case. It does not depend on the product, so all products
            // fall into a single group.
            var productGroups = process.Products.GroupBy(item => process.Vendor.EqualsIgnoreCase(VendorsRepository.AUTOCAD_VENDOR_NAME)).ToDictionary(
                item => item.Key, item => item.ToList());

            // A missing group yields null, which is what the cascading lookup receives for other
            // vendors.
            var cascadingProducts = productGroups.GetValueOrDefault(true);
            // Each pair links a product to its cascading sequence, the ordered list of features
            // that can satisfy it.
            foreach (var pair in usageRepository.GetCascadingSequenceSeries(cascadingProducts, process.Vendor))
            {
                var usages = GetByProductNameUserNameWorkstationConsideringCascadingSequence(pair.Key, pair.Value, process.Vendor, executionContext, process.LicenseType);
                SetUsages(pair.Key, usages);
            }

            var otherProducts = productGroups.GetValueOrDefault(false);
            if (!otherProducts.IsNullOrEmpty())
            {
                foreach (var product in otherProducts)
                {
                    var usages = this.GetByProduct(product, process.Vendor, executionContext, process.LicenseType);
                    SetUsages(product, usages);
                }
            }
        }
        /// <summary>
        /// Returns this user's sessions of the vendor whose license name is the product's mapped
        /// feature, its original feature when different, or the product name itself when no mapping
        /// exists. The special empty product name skips the name filter and returns every session
        /// of the vendor.
        /// </summary>
        private IList<CurrentSessionHeader> GetByProduct(ProcessProduct processProduct, string vendor, ExecutionContext executionContext, LicenseTypes licenseType)
        {
            var featureNamesPerProduct = new List<string>();
            var usages = executionContext.CurrentSessions.Where(cs => cs.Vendor == vendor).ToList();
            if (processProduct.ProductName != "BRAVATIA_EMPTY")
            {
                var productFeature = Context.CustomerMapper.ProductFeatureService.GetProductFeature(processProduct.ProductName, vendor, licenseType);
                if (productFeature == null)
                {
                    featureNamesPerProduct.Add(processProduct.ProductName);
                }
                else
                {
                    featureNamesPerProduct.Add(productFeature.Feature);
                    if (productFeature.Feature != productFeature.OrigFeature && productFeature.OrigFeature != null)
                    {
                        featureNamesPerProduct.Add(productFeature.OrigFeature);
                    }
                }

                usages = usages.Where(u => featureNamesPerProduct.Contains(u.LicenseName)).ToList();
            }

            return usages;
        }
        /// <summary>
        /// Walks the cascading sequence in order and takes the first feature that has a current
        /// session of the vendor. Only the first such session is returned, plus its package session
        /// when PackageID is set, non-zero and in use. Without a sequence it falls back to
        /// GetByProduct; with a sequence but no match it returns null. For example, sequence X, Y,
        /// Z with sessions on Y and Z gives the first Y session.
        /// </summary>
        private IList<CurrentSessionHeader> GetByProductNameUserNameWorkstationConsideringCascadingSequence(ProcessProduct product, List<CascadingSequence> cascadingSequenceSeries, string vendor, ExecutionContext executionContext, LicenseTypes licenseType)
        {
            IList<CurrentSessionHeader> retVal = null;
            if (cascadingSequenceSeries != null && cascadingSequenceSeries.Count > 0)
            {
                string finalFeatureName = null;
                IList<CurrentSessionHeader> usages = null;

                Logger.InfoFormat("Starting checking cascading sequence for product ID: {0}, vendor: {1} used by user: {2}, on worksation: {3}", product.ProductName, vendor, executionContext.UserHeader.UserName, executionContext.Computer.Hostname);
                foreach (var item in cascadingSequenceSeries)
                {
                    Logger.Debug($"Checking if a license: {item.Feature} is in use");
                    usages = executionContext.CurrentSessions.Where(cs => cs.LicenseName == item.Feature && cs.Vendor == vendor).ToList();
                    if (usages != null && usages.Count > 0)
                    {
                        finalFeatureName = item.Feature;
                        Logger.Info($"Found the license in use: {item.Feature}");
                        break;
                    }

                    Logger.Debug($"The license: {item.Feature} is not in use, cascading up to the next license in sequence.");
                }

                if (finalFeatureName != null)
                {
                    retVal = new List<CurrentSessionHeader> { usages.First() };
                    if (retVal[0].PackageID != null && retVal[0].PackageID != 0)
                    {
                        Logger.Info(string.Format("Checking if a package with license id: {0} is in use", retVal[0].PackageID));
                        // The package is found by matching LicenseID to the component's PackageID
                        // among the user's current sessions.
                        CurrentSessionHeader package = executionContext.CurrentSessions.Where(cs => cs.LicenseID == retVal[0].PackageID.Value).FirstOrDefault();
                        if (package != null)
                        {
                            retVal.Add(package);
                            Logger.Info($"Found the package in use: {package.LicenseName}");
                        }
                        else
                        {
                            Logger.Info($"The package id {retVal[0].PackageID} of license {retVal[0].LicenseName} is not in use");
                        }
                    }
                    else
                    {
                        Logger.Info($"No package found for license {retVal[0].LicenseName}");
                    }
                }
                else
                {
                    Logger.InfoFormat("Finish checking cascading sequence, no usages was found for product ID: {0}, vendor: {1} used by user: {2}, on worksation: {3}", product.ProductName, vendor, executionContext.UserHeader.UserName, executionContext.Computer.Hostname);
                }
            }
            else
            {
                Logger.ErrorFormat("The product {0} of vendor {1} with license type: {2} doesn't exist in jalderen_cascading_sequences table, using a regular way to get the consumed license.", product.ProductName, vendor, licenseType);
                retVal = GetByProduct(product, vendor, executionContext, licenseType);
            }

            Logger.DebugFormatEx($"Result: {(retVal == null ? "null" : string.Join(", ", retVal))}");
            return retVal;
        }

        /// <summary>
        /// Adds one product per matching session, named after and licensed by that session's
        /// feature and flagged '1' so UpdateProcessProductsInDB treats it as new. A fake profile
        /// stops after the first product. The profile is not null here, because
        /// HandleCycleInfoProcessData rejects unmonitored processes first.
        /// </summary>
        private void FillLicenseInfoForProcessProductsFromMonitoredProcesses(AgentProcess process, ExecutionContext executionContext, bool appManagerOnly = false)
        {
            if (process == null)
            {
                throw new ArgumentNullException(nameof(process));
            }

            if (executionContext == null)
            {
                throw new ArgumentNullException(nameof(executionContext));
            }

            var monitoredProcess = executionContext.GetMonitoredProcessByName(process.ProcessName);
            var usages = GetCurrentByProcess(process, executionContext, monitoredProcess, appManagerOnly);

            if (usages != null && usages.Count > 0)
            {
                foreach (var usage in usages)
                {
                    Logger.InfoFormatEx($"Adding process product for process: {process.ProcessName} process id: {process.ProcessID}. Product name (and parent license): {usage.LicenseName}");
                    var product = new ProcessProduct();
                    product.ProductName = usage.LicenseName;
                    product.UpdateFlag = '1';
                    product.ParentLicense = new LicenseHeader()
                    {
                        ID = usage.LicenseID,
                        DupGroup = usage.FeatureDupGroup,
                        Name = usage.LicenseName,
                        ParentServerHeader = new ParentServerHeader()
                        {
                            ParentServerDescription = usage.ServerDescription,
                            ParentServerLmType = usage.LmType
                        },
                        Vendor = usage.Vendor,
                        Version = usage.Version
                    };

                    // Each product holds exactly the one session it was built from.
                    product.ProductCurrentSessions = new List<CurrentSessionHeader>();
                    product.ProductCurrentSessions.Add(usage);

                    process.AddProduct(product);

                    // Fake processes are added by on ALTERNATIVE conditions. Having one product resolved is sufficient in this case
                    if (monitoredProcess.IsFake == '1')
                    {
                        break;
                    }
                }
            }
            else
            {
                Logger.DebugFormat("Can't find usedLics for monitored process with process name {0}", process.ProcessName);
            }
        }

        /// <summary>
        /// Keeps the current sessions matching the profile's feature names and vendor, optionally
        /// only those on LicenseServerTypeAppManager servers. Fake profiles then also need the
        /// unmanaged server type, with start time and handle equal to the process start and ID, so
        /// each fake process finds only its own usage. Real profiles exclude unmanaged sessions.
        /// </summary>
        private IList<CurrentSessionHeader> GetCurrentByProcess(AgentProcess process, ExecutionContext executionContext, MonitoredProcess monitoredProcess, bool appManagerOnly = false)
        {
            var featureNames = monitoredProcess.ProcFeatures.Select(pf => pf.FeatureName).ToList();
            IEnumerable<CurrentSessionHeader> result = executionContext.CurrentSessions.Where(cs => featureNames.Contains(cs.LicenseName))
                                                                .Where(cs => cs.Vendor == monitoredProcess.Vendor);
            if (appManagerOnly)
            {
                result = result.Where(cs => cs.LmType == LMPluginsManager.LicenseServerTypeAppManager);
            }

            if (monitoredProcess.IsFake == '1')
            {
                result = result.Where(cs => cs.StartTime == process.StartTimeUTC)
                                .Where(cs => cs.LmType == LMPluginsManager.LicenseServerTypeUnmanaged.Type)
                                .Where(cs => cs.Handle == process.ProcessID);
            }
            else
            {
                result = result.Where(cs => cs.LmType != LMPluginsManager.LicenseServerTypeUnmanaged.Type);
            }

            return result.ToList();
        }

        /// <summary>
        /// Loads the user's current sessions on the workstation as of the agent report time. It
        /// then adds sessions of cloud users named in extension info, using the active user's last
        /// heartbeat as the time, and finally removes duplicates by SessionID, keeping the first.
        /// Cloud users missing from the user cache are skipped.
        /// </summary>
        private ExecutionContext BuildExecutionContext(ActiveAgentUserHeader activeAgentUser,
                                                        ICollection<MonitoredProcess> monitoredProcesses)
        {
            if (activeAgentUser == null)
            {
                throw new ArgumentNullException(nameof(activeAgentUser));
            }

            var currentSessionsRepo = new LicenseInUseRepository(CustomerName);
            var currentSessions = currentSessionsRepo.GetCurrentPerUserWorkstation(AgentReportTimeUtc, activeAgentUser.User, activeAgentUser.Computer.Hostname);

            // Cloud pairs come from both the running and the closed lists.
            var userWorkstations = CreateUsersWorkstationsCloudList();
            if (!userWorkstations.IsNullOrEmpty())
            {
                var userHeaderCache = UserHeaderCache.Create(Context.CustomerMapper);
                foreach (var usr in userWorkstations)
                {
                    Logger.InfoFormat("Adding sessions for cloud user: {0} workstation: {1}", usr.UserName, usr.Workstation);
                    var cloudUser = userHeaderCache.Get(usr.UserName);
                    if (cloudUser != null)
                    {
                        // The cloud workstation is lowercased for this lookup, while the primary
                        // lookup uses the hostname as stored.
                        var cloudUserSessions = currentSessionsRepo.GetCurrentPerUserWorkstation(activeAgentUser.LastHeartbit, cloudUser, usr.Workstation.ToLower());
                        Logger.InfoFormat("Found {0} sessions for cloud user: {1} workstation: {2}", cloudUserSessions.Count, usr.UserName, usr.Workstation);
                        currentSessions.AddRange(cloudUserSessions);
                    }
                    else
                    {
                        Logger.InfoFormat("User: {0} was not found in users cache - not fetching sessions", usr.UserName);
                    }
                }
            }

            // remove all duplictates
            currentSessions = currentSessions.GroupBy(s => s.SessionID).Select(g => g.First()).ToList();

            // The merged and deduplicated list becomes CurrentSessions, which later steps may
            // extend.
            return new ExecutionContext(activeAgentUser, monitoredProcesses, currentSessions);
        }

        /// <summary>
        /// Yields one user and workstation pair per entry whose extension info has both a non-blank
        /// cloud username and a non-blank cloud workstation. A null or empty input gives an empty
        /// list, and the query is evaluated only when it is enumerated.
        /// </summary>
        public IEnumerable<UserWorkstation> Create(ReadOnlyCollection<ProcessCycleInfo> processCycleInfos)
        {
            if (processCycleInfos.IsNullOrEmpty())
            {
                return new List<UserWorkstation>();
            }

            return processCycleInfos.Where(i => i.ExtensionInfo != null)
                                    .Where(i => !i.ExtensionInfo.CloudUsername.IsNullOrWhiteSpace() && !i.ExtensionInfo.CloudWorkstation.IsNullOrWhiteSpace())
                                    .Select(i => new UserWorkstation() { UserName = i.ExtensionInfo.CloudUsername, Workstation = i.ExtensionInfo.CloudWorkstation });
        }

        public List<UserWorkstation> CreateUsersWorkstationsCloudList()
        {
            // Union removes duplicates using UserWorkstation's default equality comparer.
            return Create(ProcessCycleInfos).Union(Create(ClosedSuspendedProcessCycleInfos)).ToList();
        }

        /// <summary>
        /// Returns the lock for a usage ID, taken from the instance Locker. A usage without an ID
        /// uses the lock named "0".
        /// </summary>
        private object GetUsageLock(LicenseInUseHS usage)
        {
            if (usage == null)
            {
                throw new ArgumentNullException(nameof(usage));
            }

            string name = $"{usage.ID ?? default(int)}";
            return Locker.GetLock(name);
        }

        private object GetUsageLock(int? usageId)
        {
            if (usageId == null)
            {
                throw new ArgumentNullException(nameof(usageId));
            }

            // After the null check the name is just the ID; for example, 42 maps to the lock named
            // "42".
            string name = $"{usageId ?? default(int)}";
            return Locker.GetLock(name);
        }

        private string GetAgentProcessLockName(AgentProcess agentProcess)
        {
            if (agentProcess == null)
            {
                throw new ArgumentNullException(nameof(agentProcess));
            }

            // Fields are joined without separators. For example, ID 12, app.exe, user u1, host h1
            // and session 3 give "12app.exeu1h13".
            return $"{agentProcess.ProcessID}{agentProcess.ProcessName}{agentProcess.ProcessUser.UserName}{agentProcess.Workstation}{agentProcess.SessionID}";
        }

        private string GetUnmanagedUsageAddingLockName(LicenseInUseHS usage)
        {
            if (usage == null)
            {
                throw new ArgumentNullException(nameof(usage));
            }

            // Fields are joined without separators: user name, workstation, start time in the
            // current culture's format, license ID and handle.
            return $"{usage.LicenseUser.UserName}{usage.Workstation}{usage.StartTime}{usage.ParentLicense.ID}{usage.Handle}";
        }

        /// <summary>
        /// Static, so every handler instance shares them and process updates and unmanaged inserts
        /// with the same key are serialized across concurrent requests.
        /// </summary>
        private static NamedLocker ProcessLocker { get; } = new NamedLocker(true);
        private static NamedLocker UnmanagedUsageAddingLocker { get; } = new NamedLocker(true);

        /// <summary>
        /// Holds no resources to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
