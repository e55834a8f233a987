/*
 * Turns XML messages from agents into XML reply strings. A message is rejected if it is delayed 20
 * minutes or more or fails the session and IP check. Otherwise it is first offered to
 * GetRequestHandler, which builds a dedicated handler for a few message types, some of them queued
 * on the shared asynchronous handler. Any other type goes through the PerformRequest switch to the
 * Process* methods here or to RequestProcessor. Step procedures are advanced by
 * ProcedureUpdateForProcess on the static AgentProcedure.Procedures list, with BuildStepMessage
 * appending the next agent command to the same reply. Start must build the asynchronous handler
 * before async messages can be served, and Stop tears it down after the base listener stops.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using BravaTia.Shared.XML;
using BravaTia.Shared.AgentScripts;
using SeltaNo.DbCore;
using SeltaNo.Shared;
using NHibernate;
using ServerTools = BravaTia.Server.Utils.ServerTools;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// Agent-facing listener: ListenerBase supplies the transport and the shared settings (_port,
    /// _useSSL, _useACL, _logger and the version flags), and this class supplies the per-message
    /// logic through AnalyzeMessage.
    /// </summary>
    internal sealed class AgentsListener : ListenerBase
    {
        /// <summary>
        /// Queue for async message types: AsyncProcessCycleInfo handlers are added to it and
        /// AsyncGetResult reads from it. It is created in Start and set to null in Stop.
        /// </summary>
        AgentsListenerAsyncHandler _asyncHandler;
        /// <summary>
        /// Read from configuration in Start and passed only to GetProjectListPerUserRequestHandler;
        /// it stays -1 when the setting is absent.
        /// </summary>
        int _projectUIfadingTimeInSeconds;
        /// <summary>
        /// Holds the server id list from ServerTools.GetDenyServersList. Each PerformRequest case
        /// that uses it reloads it first, so no value carries over between cases.
        /// </summary>
        List<int> deniedServersIds;

        public override void Start()
        {
            // All listener settings come from the configuration of the "none" entry of
            // CustomerMapper, not from any customer-specific entry; each numeric setting falls
            // back to -1 and the SSL flag to false.
            var config = CustomerMapper.Map["none"].Config;
            _port = config.GetInt("agent_listener_port", -1);
            _useSSL = config.GetBool("agent_listener_secure", false);
            _projectUIfadingTimeInSeconds = config.GetInt("project_ui_fading_time_in_seconds", -1);
            _maxNumberOfConsumerThreads = config.GetInt("agent_listener_threads", -1);

            // The asynchronous handler gets the global session producer, a four-minute time span
            // and the same thread limit as the listener.
            _asyncHandler = new AgentsListenerAsyncHandler(SessionProducer.Instance, TimeSpan.FromMinutes(4),
                _maxNumberOfConsumerThreads, _logger);
            // Built and started before base.Start, because GetRequestHandler dereferences
            // _asyncHandler for the two async message types.
            _asyncHandler.Start();

            base.Start();
        }

        /// <summary>
        /// Shuts down in the reverse order of Start: the base listener first, then the asynchronous
        /// handler.
        /// </summary>
        internal override void Stop()
        {
            base.Stop();
            _asyncHandler.Stop();
            _asyncHandler.Dispose();
            // After this, an async message would dereference null in GetRequestHandler;
            // AnalyzeMessage's catch would turn that into a "Server Error" reply.
            _asyncHandler = null;
        }

        /// <summary>
        /// Entry point for one agent message. The result is an XML error for a delayed message or a
        /// failed session check, a handler's output when one exists, and otherwise the
        /// PerformRequest output. Any exception, including those thrown on purpose by
        /// PerformRequest, becomes a generic "Server Error" reply and is logged with the exception.
        /// </summary>
        public override ResponseToRequest AnalyzeMessage(string message, string senderIP, string customerName, bool messageWasEnctypted, AuthenticationDto authentication)
        {
            var response = new ResponseToRequest();
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            {
                try
                {
                    // load into XML object
                    var analyzer = new XmlAnalyzer(message, customerName, authentication);

                    // The agent reports how long the message waited before it was sent. For
                    // example, 1500 seconds is at or above the 1200-second threshold, so the
                    // message is only logged and answered with an error.
                    int agentDelaySeconds = analyzer.GetAgentDelay();
                    const int tooLongDelayThresholdInSec = 20 * 60; // 20 min
                    if (agentDelaySeconds >= tooLongDelayThresholdInSec)
                    {
                        response.ResponseString = XMLBuilder.BuildErrorMessage($"Delayed Message ({agentDelaySeconds} seconds)");
                        _logger.ErrorFormatEx($"Delayed message ignored, Seconds: {agentDelaySeconds}  Message:\n{message}");
                    }
                    else
                    {
                        LoginSession session;
                        // CheckSessionAndIP also outputs the login session that PerformRequest
                        // later uses for ACL-based server filtering.
                        if (ACLSessionHelper.CheckSessionAndIP(analyzer, senderIP, _useACL, _logger, out session))
                        {
                            // GetRequestHandler returns null for types it does not handle; a using
                            // block over null simply skips disposal, so both paths are valid.
                            using (var requestHandler = GetRequestHandler(analyzer, senderIP, SessionProducer.Instance))
                            {
                                // A null string, whether from no handler or from the handler's own
                                // output, falls through to PerformRequest. An empty string counts
                                // as an answer and is returned as is.
                                string responseString = requestHandler != null ? requestHandler.HandleRequest().AsString() : null;
                                if (responseString == null)
                                {
                                    responseString = PerformRequest(analyzer, session);
                                }
                                response.ResponseString = responseString;
                            }
                        }
                        else
                        {
                            response.ResponseString = XMLBuilder.BuildErrorMessage("Illegal action");
                        }
                    }
                }
                catch (Exception ex)
                {
                    response.ResponseString = XMLBuilder.BuildErrorMessage("Server Error");
                    _logger.Error("Server Error", ex);
                }

                stopWatch.Stop();
                return response;
            }
        }

        /// <summary>
        /// Dispatches every message type without a dedicated handler. Types served by
        /// GetRequestHandler throw ArgumentException here so that a routing mismatch surfaces as a
        /// "Server Error" reply instead of silent handling. Unknown types, including the two async
        /// types when no handler was built, get the "Failed to process request" error.
        /// </summary>
        string PerformRequest(XmlAnalyzer analyzer, LoginSession session)
        {
            switch (analyzer.TypeOfMessage)
            {
                case MessageTypes.ClientAlive:
                    {
                        // Keep-alive from the client side needs no reply content.
                        return ""; // ignore
                    }
                case MessageTypes.AgentAlive:
                {
                    throw new ArgumentException("AgentAlive message should be processed inside AgentAliveRequestHandler");
                }
                case MessageTypes.AgentShuttingDown:
                    {
                        return ProcessShuttingDownRequest(analyzer);
                    }
                case MessageTypes.AgentLicenseReleased:
                    {
                        return ProcessLicenseReleasedRequest(analyzer);
                    }
                case MessageTypes.LicenseInfo2:
                    {
                        // The deny list is reloaded per request from the caller's session and ACL
                        // setting so license info excludes servers this user may not see.
                        deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                        return (string)RequestProcessor.ProcessLicenseInfo2Request(analyzer, deniedServersIds);
                    }
                case MessageTypes.GetActiveProducts2:
                    {
                        deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                        return (string)RequestProcessor.ProcessActiveProducts2Request(analyzer, deniedServersIds, _useACL, session);
                    }
                case MessageTypes.GetADUserDetails:
                    {
                        return RequestProcessor.ProcessGetADUserDetailsRequest(analyzer);
                    }
                case MessageTypes.AgentManifest:
                    {
                        return RequestProcessor.ProcessAgentManifestRequest(analyzer, _jalderenVer);
                    }
                case MessageTypes.GetProjectsListPerUser:
                    {
                        throw new ArgumentException("GetProjectsListPerUser message should be processed inside GetProjectListPerUserRequestHandler");
                    }
                case MessageTypes.ReqSetDefaultProject:
                    {
                        return ProcessSetDefaultProjectRequest(analyzer);
                    }
                case MessageTypes.ProcessesSuspended:
                    {
                        return ProcessProcessesSuspendedRequest(analyzer);
                    }
                case MessageTypes.AddProject:
                    {
                        return RequestProcessor.ProcessAddProjectRequest(analyzer, session, _useACL);
                    }
                case MessageTypes.ProcessCycleInfo:
                    {
                        throw new ArgumentException("ProcessCycleInfo message should be processed inside ProcessCycleInfoRequestHandler");
                    }
                case MessageTypes.ReqMatchedArcGisLicenseManagers:
                {
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    return ProcessGetMatchedArcGisLicenseManagers(analyzer, deniedServersIds);
                }
                case MessageTypes.ReqArcGisLevelUsage:
                {
                    deniedServersIds = ServerTools.GetDenyServersList(session, _useACL, analyzer.CustomerName);
                    return ProcessGetArcGisLevelUsage(analyzer, deniedServersIds);
                }
                case MessageTypes.ReqAvailableLicense:
                    {
                        return ProcessGetLicenseAvail(analyzer);
                    }
                case MessageTypes.StepResponse:
                    {
                        return ProcessStepResponse(analyzer);
                    }
                default:
                    {
                        return XMLBuilder.BuildErrorMessage("Failed to process request");
                    }
            }
        }

        /// <summary>
        /// Reuses the LicenseInfo2 processing and only relabels the reply's message type as
        /// ArcGisProductUsage, so both replies share one payload format.
        /// </summary>
        private string ProcessGetArcGisLevelUsage(XmlAnalyzer analyzer, List<int> serversIds)
        {
            var result = (string)RequestProcessor.ProcessLicenseInfo2Request(analyzer, serversIds);
            return XMLBuilder.ReplaceMessageType(result, MessageTypes.ArcGisProductUsage);
        }

        /// <summary>
        /// Uses the vendor string from the message to find matching license servers, excluding the
        /// denied ids, and returns their descriptions as one XML list message.
        /// </summary>
        private string ProcessGetMatchedArcGisLicenseManagers(XmlAnalyzer analyzer, List<int> deniedServersIds)
        {
            string arcgisVendor = analyzer.GetArcgisServerInfo();
            LicenseServerRepository licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName);
            var matchedServers = licenseServerRepository.GetMatchedArcGisLicenseManagers(arcgisVendor, deniedServersIds);
            return XMLBuilder.BuildServerDescriptionsListMessage(matchedServers);
        }

        /// <summary>
        /// Always answers with an empty string, which AnalyzeMessage sends back unchanged.
        /// </summary>
        string ProcessProcessesSuspendedRequest(XmlAnalyzer analyzer)
        {
            //message comes from agent, no need to create log entry on server
            return "";
        }

        /// <summary>
        /// Releases every license session held by the process's products through the customer's
        /// LmUtils. It returns the removal result, or false when the process holds no sessions. A
        /// null process throws ArgumentNullException.
        /// </summary>
        bool LMRemove(AgentProcess process, string custName)
        {
            bool success = false;
            if (process == null)
                throw new ArgumentNullException("process");
            // Products with a null session list are skipped, so a process with only such products
            // counts as holding no licenses.
            var licenseInUse = process.Products
                .Where(item => item.ProductCurrentSessions != null)
                .SelectMany(item => item.ProductCurrentSessions).ToList();
            if (licenseInUse.Count > 0)
            {
                // Sessions with PackageID 0 are treated as package-level entries, and their
                // LicenseIDs are collected. For example, sessions {License 7, Package 0} and
                // {License 9, Package 7} give the set {7}, so the second session is dropped and
                // only the package entry is removed. Sessions with a null PackageID are always
                // kept.
                var packageIDs = licenseInUse.Where(liu => liu.PackageID == 0).Select(liu => liu.LicenseID).ToHashSet();
                if (packageIDs.Count > 0)
                {
                    licenseInUse = licenseInUse.Where(liu => !liu.PackageID.HasValue || !packageIDs.Contains(liu.PackageID.Value)).ToList();
                }
                success = CustomerMapper.Map[custName].LmUtils.RemoveLicenseList(licenseInUse, _logger);
            }
            else
            {
                _logger.InfoFormatEx($"No licenses found to be removed for process ID: {process.ProcessID} Name: {process.ProcessName}");
            }
            return success;
        }

        [Obsolete]
        string ProcessLicenseReleasedRequest(XmlAnalyzer analyzer)
        {
            var response = "";
            try
            {
                var process = analyzer.GetProcess(_logger);
                var closedProc = analyzer.GetClosedProcess();
                UpdateReleasingStatistics(process, closedProc, analyzer.CustomerName);
                response = XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                response = XMLBuilder.BuildErrorMessage("Could not analyze message");
                _logger.Error("Could not analyze message", ex);
            }

            return response;
        }

        /// <summary>
        /// Writes one closure row for the process. The closing user is looked up by name and added
        /// to the customer's users, marked as created by the agent, when unknown, so the closure
        /// always references a stored user.
        /// </summary>
        void UpdateReleasingStatistics(AgentProcess process, Closure closedProc, string custName)
        {
            var userRepo = new UserRepository(custName);
            var user = userRepo.GetByUserName(process.ProcessUser.UserName, _logger);
            if (user == null)
            {
                _logger.Info($"Unknown user: {process.ProcessUser.UserName }. Adding to jalderen_users table");
                user = new User(process.ProcessUser.UserName, EntityCreationSource.Agent);
                user.Add(custName, true);
            }
            // These identity fields are copied from the process in the message onto the closure
            // that came with it before saving.
            closedProc.ProcessID = process.ProcessID;
            closedProc.ProcessName = process.ProcessName;
            closedProc.ClosingUser = user;
            closedProc.Workstation = process.Workstation;

            var closureRepo = new ClosureRepository(custName);
            closureRepo.Add(closedProc);
        }

        [Obsolete]
        string ProcessShuttingDownRequest(XmlAnalyzer analyzer)
        {
            string response = "";

            try
            {
                // Get Agent Process details from message
                var process = analyzer.GetProcess(_logger);
                // The user-header cache is keyed by user name; a missing ProcessUser passes null
                // to Get, and a null result ends the request with an "Unknown user" error.
                var userHeader =
                    CustomerMapper.Map[analyzer.CustomerName].GetUserHeaderCache().Get(process.ProcessUser?.UserName);
                if (userHeader == null)
                {
                    _logger.ErrorFormat(
                        "Could not locate user for Proccess {0}, ID: {1}, Started: {2}. User name in request is :{3}",
                        process.ProcessName, process.ProcessID, process.StartTimeUTC, process.ProcessUser?.UserName);
                    response = XMLBuilder.BuildErrorMessage("Unknown user: " + process.ProcessUser?.UserName);
                    return response;
                }

                _logger.DebugFormat(
                            "Received process shut down request for process name {0} used by user {3} , and process id {1} with start time {2}",
                            process.ProcessName, process.ProcessID, process.StartTimeUTC, process.ProcessUser.UserName);

                // Find this process in the table of ACTIVE agent processes (jalderen_agent_process)
                var repo = new AgentProcessRepository(analyzer.CustomerName, _logger);
                AgentProcess jalderenAgentProcess = null;
                // The lookup runs in its own session and transaction that is never committed, so
                // disposing it rolls back. The removal below happens outside this session through
                // the repository.
                using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (session.BeginTransaction())
                    {
                        jalderenAgentProcess = repo.GetByAttributes(process.Workstation, process.ProcessName,
                            process.ProcessID, process.SessionID, userHeader, session);
                    }
                }

                _logger.DebugFormat("Found process in jalderen_agent_process table for process name {0} and process id {1}",
                    process.ProcessName, process.ProcessID);

                if (jalderenAgentProcess != null)
                {
                    // remove and move to closures
                    repo.RemoveProcess(jalderenAgentProcess, true, ShutdownReasons.UsedBySender, null, null);

                    _logger.Info(
                        $"Removing process {jalderenAgentProcess.ProcessName} ({jalderenAgentProcess.ProcessID}) from agent {jalderenAgentProcess.Workstation}");
                }
                else
                {
                    _logger.Error(
                        $"Could not find in DB process name: {process.ProcessName} id: {process.ProcessID} from workstation: {process.Workstation}. Process will not be included in statistics.");
                }

                response = XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                response = XMLBuilder.BuildErrorMessage("Could not analyze message");
                _logger.Error("Could not analyze message", ex);
            }

            return response;
        }

        /// <summary>
        /// Sets the sender's default project in a single session and transaction. The user and the
        /// project id must exist, and the project must be found; each missing piece yields an error
        /// reply and leaves the data unchanged.
        /// </summary>
        string ProcessSetDefaultProjectRequest(XmlAnalyzer analyzer)
        {
            string result = null;
            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(analyzer.CustomerName))
                {
                    using (var transaction = session.BeginTransaction())
                    {
                        var userName = analyzer.GetSenderUserName();
                        var userRepository = new UserRepository(analyzer.CustomerName);
                        // The user is loaded through the open session, so assigning DefaultProject
                        // below changes a tracked entity and needs no explicit save.
                        var user = userRepository.GetByUserName(userName, false, false, session, _logger);
                        if (user == null)
                        {
                            var errorMessage = $"User name: {userName} does not exist";
                            _logger.Info(errorMessage);
                            result = XMLBuilder.BuildErrorMessage(errorMessage);
                        }
                        else
                        {
                            var projectID = analyzer.GetAgentProjectID();
                            if (projectID == null)
                            {
                                _logger.InfoFormat("Message does not contain project id");
                                result = XMLBuilder.BuildErrorMessage("Message does not contain project id");
                            }
                            else
                            {
                                var projectRepository = new ProjectRepository(analyzer.CustomerName, session);
                                var project = projectRepository.GetById(projectID.Value);
                                if (project == null)
                                {
                                    var errorMessage = $"Project ID: {projectID} does not exist";
                                    _logger.Info(errorMessage);
                                    result = XMLBuilder.BuildErrorMessage(errorMessage);
                                }
                                else
                                {
                                    _logger.InfoFormat("User: {0} [ID: {1}] now has default project: {2} [ID: {3}]", user.UserName, user.ID, project.ProjectName, project.ID);
                                    user.DefaultProject = project;
                                    result = XMLBuilder.BuildSuccessMessage();
                                }
                            }
                        }

                        // Commits only when the session has pending changes, which here happens
                        // only after the successful assignment; every error branch leaves the
                        // transaction uncommitted, so disposing it rolls back.
                        if (session.IsDirty())
                        {
                            transaction.Commit();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message is placed into the reply, so the agent sees the cause and
                // not only a generic error.
                result = XMLBuilder.BuildErrorMessage($"Error setting default project: {ex.Message}");
                _logger.Error("Error setting default project", ex);
            }

            return result;
        }

        [Obsolete]
        string ProcessGetLicenseAvail(XmlAnalyzer analyzer)
        {
            var available = true;
            var xmlDoc = analyzer.XmlDoc;
            var msgNode = xmlDoc.SelectSingleNode("//ULM/MESSAGE");
            var procIdAttr = msgNode.Attributes["processid"];
            var procNameAttr = msgNode.Attributes["processname"];
            var vendorAttr = msgNode.Attributes["vendor"];
            var productidAttr = msgNode.Attributes["productid"];
            var featureAttr = msgNode.Attributes["feature"];
            var versionAttr = msgNode.Attributes["version"];
            var lmServerAttr = msgNode.Attributes["lmserver"];
            // Without a productid attribute no lookup is made and the answer keeps its default of
            // available.
            if (productidAttr != null)
            {
                var featureList = new List<FeatureVendorServer>();
                featureList.Add(new FeatureVendorServer()
                {
                    Feature = featureAttr.Value.Trim(),
                    Version = versionAttr.Value,
                    LicenseType = LicenseTypes.Any,
                    Server = lmServerAttr.Value,
                    Vendor = vendorAttr.Value
                });
                var ir = new LicenseInfoRequest();
                ir.BaseInfo = new RequestBaseInfo() { CustomerId = analyzer.CustomerName };
                ir.Features = featureList;
                // LicenseTypes.Any is set both on the feature and on the request, so licenses of
                // every type count toward availability.
                ir.LicenseTypes = new List<LicenseTypes>() { LicenseTypes.Any };
                ir.ServerName = lmServerAttr.Value;
                var cfsc = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                var info = cfsc.GetLicenses(ir);
                foreach (var fi in info.Features)
                {
                    // A single feature with zero or fewer free licenses makes the answer
                    // unavailable. For example, AvailableLicenses 0 yields avail="0", and the loop
                    // stops at the first such feature.
                    if (fi.AvailableLicenses <= 0)
                    {
                        _logger.InfoFormatEx($"Unavailable license for process id: {procIdAttr?.Value} process name: {procNameAttr?.Value}. Info: {fi}");
                        available = false;
                        break;
                    }
                }
            }

            // The reply is built by string interpolation, so each echoed attribute value goes
            // through EscapeAttribute to stay valid XML.
            var resp =
           $"<ULM><MESSAGE type=\"AgentLicenseAvailablility\" processid=\"{EscapeAttribute(procIdAttr.Value)}\" processname=\"{EscapeAttribute(procNameAttr.Value)}\" vendor=\"{EscapeAttribute(vendorAttr.Value)}\" productid=\"{EscapeAttribute(productidAttr.Value)}\" avail=\"{(available ? "1" : "0")}\"></MESSAGE></ULM>";
            return resp;
        }

        private static string EscapeAttribute(string value)
        {
            // SecurityElement.Escape replaces the five XML special characters with entities; for
            // example, a&b"c becomes a&amp;b&quot;c.
            return System.Security.SecurityElement.Escape(value);
        }

        /// <summary>
        /// Handles an agent's report that a procedure step finished. It reads the sender hostname
        /// and the agentprocessid and result attributes, then lets ProcedureUpdateForProcess
        /// advance the matching procedure. The reply is whatever next-step commands that call
        /// appended, or an empty string when the id is missing or not numeric.
        /// </summary>
        string ProcessStepResponse(XmlAnalyzer analyzer)
        {
            _logger.InfoFormat("ProcessStepResponse. Message: {0}", analyzer.Message);
            string response = "";

            var sender = analyzer.XmlDoc.SelectSingleNode("//ULM/SENDER");
            string hostname = sender.Attributes["hostname"]?.Value?.ToLower();
            var message = analyzer.XmlDoc.SelectSingleNode("//ULM/MESSAGE");
            var agentProcIdAttr = message.Attributes["agentprocessid"];
            if (agentProcIdAttr != null)
            {
                _logger.DebugFormat("ProcessStepResponse. agentProcIdAttr: {0}", agentProcIdAttr.Value);
                if (Int32.TryParse(agentProcIdAttr.Value, out int agentProcId))
                {
                    var resultAttr = message.Attributes["result"];
                    // A missing result becomes an empty string, and any value other than "OK" is
                    // later recorded as a failed step.
                    string result = resultAttr?.Value ?? "";
                    _logger.DebugFormat("ProcessStepResponse. result: {0}", result);
                    // A fresh reply context is filled by ProcedureUpdateForProcess and
                    // BuildStepMessage, and its serialized form is the response.
                    XmlUlmContext xmlUlmContext = XmlUlmContext.Create();
                    ProcedureUpdateForProcess(agentProcId, hostname, "agent", result, analyzer.CustomerName, xmlUlmContext);
                    response = xmlUlmContext.AsString();
                }
                else
                {
                    _logger.ErrorFormatEx($"INVALID agentProcId: [{agentProcIdAttr.Value}] in AgentStepResponse");
                }
            }
            else
            {
                _logger.Error("agentProcId not found in AgentStepResponse");
            }

            _logger.InfoFormat("ProcessStepResponse return : [{0}]", response);
            return response;
        }

        /// <summary>
        /// Advances the waiting procedure for one agent process on one workstation. It records the
        /// finished step's result and skips inactive steps. It then either sends the next step,
        /// fails the procedure with a console alert, or marks it successful. Finished procedures
        /// are removed from the shared list. Next-step commands are appended to messageContext,
        /// which must not be null.
        /// </summary>
        void ProcedureUpdateForProcess(int agentProcessID, string workstation, string source, string update, string custName, XmlUlmContext messageContext)
        {
            if (messageContext == null) throw new ArgumentNullException(nameof(messageContext));
            _logger.InfoFormat("ProcedureUpdateForProcess. agent process id:{0}, source:{1}, update:{2}", agentProcessID, source, update);
            // Matching needs the process's database ID, a case-insensitive workstation name and a
            // procedure still in the Waiting state; a procedure that already finished is never
            // matched again.
            AgentProcedure Procedure = AgentProcedure.Procedures.Find(ap => ap.Process.ID == agentProcessID && string.Equals(ap.Process.Workstation, workstation, StringComparison.OrdinalIgnoreCase)
                && ap.ProcedureState == AgentStepState.Waiting);
            if (Procedure != null)
            {
                _logger.InfoFormat("found procedure with CurrentStep:{0}", Procedure.CurrentStep);
                var CurrentStep = Procedure.Template.Steps[Procedure.CurrentStep];
                // Only the matching source may complete a step: the broker completes
                // LicenseManager steps, and an agent completes every other kind. A mismatch is
                // only logged and leaves the step waiting.
                if ((source == "broker" && CurrentStep.Kind == AgentStepKind.LicenseManager) ||
                        (source == "agent" && CurrentStep.Kind != AgentStepKind.LicenseManager))
                {
                    // Only the exact string "OK" counts as success; "ok", "ERROR" or an empty
                    // result all mark the step as failed.
                    Procedure.CurrentStepState = (update == "OK") ? AgentStepState.Success : AgentStepState.Fail;

                    Procedure.Summary += string.Format("Step[{0}] Kind: {1}  Completed: {2}\n", Procedure.CurrentStep, Procedure.Template.Steps[Procedure.CurrentStep].Kind, update);
                    _logger.DebugFormat("Procedure Summary:{0}", Procedure.Summary);
                    // Moves CurrentStep forward past inactive steps so that CurrentStep + 1 is the
                    // next active step, while CurrentStepState still holds the finished step's
                    // result. For example, with steps 0 (active, just finished), 1 (inactive) and
                    // 2 (active), CurrentStep becomes 1 and step 2 is the candidate.
                    while ((Procedure.CurrentStep < Procedure.Template.Steps.Count - 1)
                                 && !Procedure.Template.Steps[Procedure.CurrentStep + 1].Active.IsOne())
                    {
                        Procedure.CurrentStep++;
                    }

                    // If the loop reached the last index, no active step remains and the procedure
                    // succeeds whatever the last step's result was.
                    if (Procedure.CurrentStep < Procedure.Template.Steps.Count - 1)
                    {
                        _logger.DebugFormat("Handle next step logic");
                        var next = Procedure.Template.Steps[Procedure.CurrentStep + 1];
                        _logger.DebugFormat("nextStep:{0}", next.Ordinal);
                        // NoWait and WaitComplete move on whatever the result was. WaitSuccess
                        // moves on only when the finished step succeeded. Any other prerequisite
                        // fails the whole procedure and raises a console alert.
                        if (next.Prereq == AgentStepPrereq.NoWait ||
                            next.Prereq == AgentStepPrereq.WaitComplete ||
                            (next.Prereq == AgentStepPrereq.WaitSuccess && Procedure.CurrentStepState == AgentStepState.Success))
                        {
                            Procedure.CurrentStep++;
                            CurrentStep = next;
                            // For a LicenseManager step, BuildStepMessage re-enters this method
                            // with source "broker", so several steps can be completed and appended
                            // to the same reply within one call.
                            BuildStepMessage(Procedure.Process.ProcessID, workstation, Procedure, CurrentStep, custName, messageContext);
                            Procedure.CurrentStepState = AgentStepState.Waiting;
                            Procedure.ProcedureState = AgentStepState.Waiting;
                            _logger.DebugFormat("Step [{0} : {1}] Process [{2}:{3}] is waiting....\r\n", CurrentStep.Ordinal, CurrentStep.Kind, Procedure.Process.ProcessName, Procedure.Process.ProcessID);
                        }
                        else
                        {
                            // The next step's prerequisite was not met, for example WaitSuccess
                            // after a failed step, so the whole procedure fails and a console
                            // alert is stored for the customer.
                            Procedure.ProcedureState = AgentStepState.Fail;
                            string msg = string.Format("Step [{0} : {1}] Process [{2}:{3}] Fail !!!\r\n", CurrentStep.Ordinal, CurrentStep.Kind, Procedure.Process.ProcessName, Procedure.Process.ProcessID);
                            var ConsoleAlertRepo = new ConsoleAlertRepository(custName);
                            ConsoleAlertRepo.Add(new ConsoleAlert
                            {
                                AlertTitle = msg,
                                DeliveryTimeUTC = DateTime.UtcNow,
                                Severity = "Alert",
                                Source = AlertSource.Agent,
                            });
                            _logger.Error(msg);
                        }
                    }
                    else
                    {
                        _logger.DebugFormat("No more steps for Process [{0}:{1}] mark ProcedureState=Success ", Procedure.Process.ProcessName, Procedure.Process.ProcessID);
                        Procedure.ProcedureState = AgentStepState.Success;
                    }
                    _logger.DebugFormat("Procedure of Template:[{0}]  Process:{1}:{2} ProcedureState:{3}", Procedure.Template.Name, Procedure.Process.ProcessName, Procedure.Process.ProcessID, Procedure.ProcedureState);
                    if (Procedure.ProcedureState == AgentStepState.Fail || Procedure.ProcedureState == AgentStepState.Success)
                    {
                        string msg = string.Format("Procedure of Template: {0}   Process: {1}:{2} ", Procedure.Template.Name, Procedure.Process.ProcessName, Procedure.Process.ProcessID)
                                    + ((Procedure.ProcedureState == AgentStepState.Fail) ? " FAIL\r\n" : " Success\r\n");
                        _logger.Debug(msg);
                    }
                }
                else
                {
                    _logger.DebugFormat("Procedure of Template: {0}   Source mismatch: {1}", Procedure.Template.Name, source);
                }
                // Any state other than Waiting, whether Fail or Success, is final, so the
                // procedure is removed from the shared list and no later response can match it.
                if (Procedure.ProcedureState != AgentStepState.Waiting) //Fail or Success
                {
                    _logger.DebugFormat("Procedure of Template: {0}   Process: {1}:{2}   Status: {3} removed from list. Summary:\n {4}", Procedure.Template.Name, Procedure.Process.ProcessName, Procedure.Process.ProcessID, Procedure.ProcedureState, Procedure.Summary);
                    AgentProcedure.Procedures.Remove(Procedure);
                }
            }
            else
            {
                _logger.DebugFormat("Agent process: {0} on worksation: {1} responded, NO Procedure found for it!\r\n", agentProcessID, workstation);
            }
        }

        /// <summary>
        /// Adds the command for one step to messageContext. Kill, suspend and script steps target
        /// the process itself, and release steps target every process in ReleaseTarget. A
        /// LicenseManager step releases the licenses on the server side at once and reports its own
        /// result. Null procedure or step throws, and an unknown step kind throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        void BuildStepMessage(int processID, string worksation, AgentProcedure procedure, AgentStep step, string custName, XmlUlmContext messageContext)
        {
            if (procedure == null) throw new ArgumentNullException(nameof(procedure));
            if (step == null) throw new ArgumentNullException(nameof(step));

            _logger.InfoFormat("BuildStepMessage for process:{0}, procedure:{1}, step:{2}", procedure.Process.ProcessName, procedure.Template.Name, step.Ordinal);
            switch (step.Kind)
            {
                case AgentStepKind.AgentKill:
                {
                    _logger.Debug("BuildStepMessage - Send Kill to Agent");
                    // taskkill /T /F forcibly ends the process together with its child processes;
                    // it is sent as an encrypted shell script.
                    var message1 = AddAgentCommandStep("taskkill /T /F /pid " + processID, true);
                    AddTargetProcess(message1, procedure.Process);
                    break;
                }
                case AgentStepKind.AgentSuspend:
                {
                    _logger.Debug("BuildStepMessage - Send Suspend to Agent");
                    // Suspend is passed as plain text (isShellScript false), so it is neither
                    // wrapped into an execution script nor encrypted.
                    var message1 = AddAgentCommandStep("suspend /pid " + processID, false);
                    AddTargetProcess(message1, procedure.Process);
                    break;
                }
                case AgentStepKind.AgentScript:
                    // When custom commands are not licensed, nothing is added to the reply for
                    // this step, and the method returns before the target is attached.
                    if (!BravaTiaLicensingManager.Instance(custName).IsCustomCommandsLicensed)
                    {
                        _logger.Info("Agents Scripts are not licensed and will be ignored.");
                        return;
                    }
                    _logger.DebugFormatEx($"BuildStepMessage -AgentScript - Send script: <{step.ScriptInfo}> run at: <{step.RunScriptAt.ToString()}>  to Agent");
                    // The step's script text has its {pid} and {procname} style placeholders
                    // filled in by FormatStepParams before it is wrapped and encrypted.
                    var message2 = AddAgentCommandStep(FormatStepParams(processID, procedure.Process.ProcessName, step.ScriptInfo), true);
                    AddTargetProcess(message2, procedure.Process);
                    break;
                case AgentStepKind.AgentRelease:
                {
                    _logger.Debug("BuildStepMessage - Send Release Process to Agent");
                    // A release is a separate "release" command, without a script, that carries
                    // one TARGET item per process in ReleaseTarget; with no targets it goes out
                    // with no TARGET items.
                    var message1 = messageContext.Ulm.AddMessage(MessageTypes.AgentManagerCmd)
                        .SetAttribute("machineprocid", processID).SetAttribute("kind", "release");
                    foreach (var target in procedure.ReleaseTarget.OrEmpty())
                    {
                        AddTargetProcess(message1, target);
                    }
                    break;
                }
                case AgentStepKind.LicenseManager:
                {
                    _logger.Debug("Send request to License Manager via Broker");
                    // LMRemove runs synchronously here, and its boolean becomes "OK" or "ERROR"
                    // exactly as an agent's reply would.
                    string update = LMRemove(procedure.Process, custName) ? "OK" : "ERROR";
                    // Sets the process itself as the target for a later AgentRelease step.
                    procedure.ReleaseTarget = new List<AgentProcess> { procedure.Process };
                    // Reports the result with source "broker", which ProcedureUpdateForProcess
                    // accepts only for LicenseManager steps, so the procedure advances without
                    // waiting for an agent.
                    ProcedureUpdateForProcess(processID, worksation, "broker", update, custName, messageContext);
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException("Kind", step.Kind, "Unprocessed kind of step");
            }

            // Builds one "command" message carrying the process id, the agent process's database
            // id and the script content. Only shell scripts are turned into an execution script
            // and then encrypted; other commands are sent as given.
            XmlUlmContext.XmlItem AddAgentCommandStep(string command, bool isShellScript)
            {
                string content;
                if (isShellScript)
                {
                    content = AgentScriptEncryptor.Encrypt(AgentScriptProvider.CreateExecutionScript(command));
                }
                else
                {
                    content = command;
                }

                var message1 = messageContext.Ulm.AddMessage(MessageTypes.AgentManagerCmd)
                    .SetAttribute("machineprocid", processID).SetAttribute("kind", "command")
                    .SetAttribute("agentprocessid", procedure.Process.ID);
                // Only script steps carry a runat attribute, the numeric value of RunScriptAt or 0
                // when it is not set.
                if (step.Kind == AgentStepKind.AgentScript)
                    message1.SetAttribute("runat", step.RunScriptAt.HasValue ? (int)step.RunScriptAt.Value : 0);
                message1.AddScript(content);
                return message1;
            }

            // Describes the target process with its id and name plus the feature, version and
            // license server of its first product. First throws InvalidOperationException if the
            // process has no products.
            void AddTargetProcess(XmlUlmContext.XmlItem message1, AgentProcess agentProcess)
            {
                var productInUse = agentProcess.Products.First();
                message1.AddItem("TARGET").SetAttribute("process_id", agentProcess.ProcessID)
                    .SetAttribute("process_name", agentProcess.ProcessName)
                    .SetAttribute("feature", productInUse.ParentLicense.Name)
                    .SetAttribute("version", productInUse.ParentLicense.Version)
                    .SetAttribute("lmserver", productInUse.ParentLicense.ParentServerHeader.ParentServerDescription);
            }
        }

        /// <summary>
        /// Replaces brace placeholders in the step text. Any {...} token containing "pid" becomes
        /// the process id, and otherwise one containing "procname" becomes the process name. For
        /// example, "kill {pid} ({procname})" with 42 and "app.exe" gives "kill 42 (app.exe)".
        /// Tokens matching neither are left as they are.
        /// </summary>
        string FormatStepParams(int processID, string processName, string stepParams)
        {
            _logger.InfoFormat("FormatStepParams for aProcess:{0}, stepParams:[{1}]", processName, stepParams);
            // The lazy .*? makes each match stop at the first closing brace, so "{pid} {procname}"
            // gives two separate tokens instead of one.
            MatchCollection mc = Regex.Matches(stepParams, @"\{(.*?)\}");
            foreach (Match m in mc)
            {
                if (m.Value.Contains("pid"))
                    stepParams = stepParams.Replace(m.Value, processID.ToString());
                else if (m.Value.Contains("procname"))
                    stepParams = stepParams.Replace(m.Value, processName);
            }
            return stepParams;
        }

        /// <summary>
        /// Chooses a dedicated handler for the AgentAlive, GetProjectsListPerUser,
        /// ProcessCycleInfo, AsyncProcessCycleInfo and AsyncGetResult message types, and returns
        /// null for every other type so that AnalyzeMessage falls back to PerformRequest.
        /// </summary>
        private IRequestHandler<XmlUlmContext> GetRequestHandler(XmlAnalyzer analyzer, string senderIP, ISessionProducer sessionProducer)
        {
            var messageType = analyzer.TypeOfMessage;
            switch (messageType)
            {
                case MessageTypes.AgentAlive:
                {
                    return new AgentAliveRequestHandler(CreateContext(analyzer, sessionProducer, senderIP), _logger);
                }
                case MessageTypes.GetProjectsListPerUser:
                {
                    return new GetProjectListPerUserRequestHandler(
                        CreateContext(analyzer, sessionProducer, senderIP), _projectUIfadingTimeInSeconds,
                        _logger);
                }
                case MessageTypes.ProcessCycleInfo:
                {
                    return new ProcessCycleInfoRequestHandler(
                        CreateContext(analyzer, sessionProducer, senderIP), _logger);
                }
                case MessageTypes.AsyncProcessCycleInfo:
                {
                    var requestHandler = new ProcessCycleInfoRequestHandler(
                        CreateContext(analyzer, sessionProducer, senderIP), _logger);
                    // The async variant builds the same cycle-info handler but queues it, and the
                    // immediate reply comes from AsyncTokenHandler wrapping what AddHandler
                    // returns.
                    return new AsyncTokenHandler(_asyncHandler.AddHandler(requestHandler));
                }
                case MessageTypes.AsyncGetResult:
                {
                    // Reads back results of handlers queued earlier on the same shared
                    // asynchronous handler.
                    return new GetAsyncResultHandler(CreateContext(analyzer, sessionProducer, senderIP), _asyncHandler);
                }
                default:
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Bundles the analyzer, the customer's mapper entry, the licensing manager, the listener's
        /// version and ACL flags, the session producer and the sender IP into one context for a
        /// request handler. A null analyzer or session producer throws ArgumentNullException.
        /// </summary>
        private AgentListenerRequestContext CreateContext(XmlAnalyzer analyzer, ISessionProducer sessionProducer, string senderIP)
        {
            if (analyzer == null) throw new ArgumentNullException(nameof(analyzer));
            if (sessionProducer == null) throw new ArgumentNullException(nameof(sessionProducer));

            var mapper = CustomerMapper.Map[analyzer.CustomerName];
            var licensingManager = BravaTiaLicensingManager.Instance(analyzer.CustomerName);
            return new AgentListenerRequestContext()
            {
                Analyzer = analyzer,
                IsLightVersion = _isLightVersion,
                IsLiveMonitoringVersion = _isLiveMonitoringVersion,
                CustomerMapper = mapper,
                LicensingManager = licensingManager,
                JalderenVersion = _jalderenVer,
                SessionProducer = sessionProducer,
                SenderIP = senderIP,
                UseAcl = _useACL
            };
        }
    }
}
