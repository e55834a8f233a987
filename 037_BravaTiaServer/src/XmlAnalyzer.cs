/*
 * Turns one XML message, handed to the base class constructor, into typed server objects: agent
 * details, project and process data, process cycles, and report or list requests. Each public
 * accessor first compares the message type held in _typeOfMessage with the types it serves. It
 * then reads the parsed document in _xmlDoc through XPath queries or tag lookups and copies
 * attribute or element text into a new object. A call that does not match the message type returns
 * null, an empty string, or a fresh unfilled request object, depending on the accessor. The
 * accessors do not change the document or each other's results, so callers may invoke them in any
 * order after construction.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.XML;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;
using Tools = BravaTia.Shared.Public.Tools;

namespace BravaTia.Server
{
    /// <summary>
    /// XML message analyzer.
    /// </summary>
    /// <remarks>
    /// Class which contains the logic of parsing XML messages on server and it provides various accessors from the XML.
    /// Cannot be instantiated multiple times - some extended classes will restrict instantiating the parser for
    /// "bulk data processing" performance
    /// </remarks>
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// Item property name for export format type
        /// </summary>
        private const string CsvFormat = "csv";


        /// <summary>
        /// Gets the customer name.
        /// </summary>
        public string CustomerName { get; set; }  //The server db name (customer)


        /// <summary>
        /// Constructor with user specified message
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="custName"></param>
        /// <param name="authentication"></param>
        public XmlAnalyzer(string message, string custName, AuthenticationDto authentication) : base(message)
        {
            // Kept as given (it may be null); this class only stores it and never reads it.
            this.CustomerName = custName;
            // A null argument is replaced by AuthenticationDto.NullObject, so reading
            // Authentication right after construction never yields null.
            Authentication = authentication ?? AuthenticationDto.NullObject;
        }

        /// <summary>
        /// Exact, case-sensitive string equality: an XslFormat of "csv" makes this true, while
        /// "CSV" or " csv" make it false.
        /// </summary>
        public bool IsExport => this.ReqHeader.XslFormat == CsvFormat;

        /// <summary>
        /// The incoming authentication info. Used for validating the call and getting the organization contextual information used for filtering the response.
        /// </summary>
        public AuthenticationDto Authentication { get; private set; }

        #region IAnalyzer Members

        /// <summary>
        /// Gets the xml was recently sent to agent from the agent stream
        /// </summary>
        /// <returns></returns>
        public BravaTia.Server.VO.AgentComputer GetAgent()
        {
            // Any type other than HEARTBEAT falls straight through to the null return, without
            // reading the document.
            if (_typeOfMessage == MessageTypes.HEARTBEAT)
            {
                // Wraps the already parsed document in an XmlUlmContext so that the message and
                // its SENDER item can be read through its helper accessors rather than raw XPath.
                var ulm = XmlUlmContext.Create(_xmlDoc);
                XmlUlmContext.XmlMessage msg = ulm.Ulm.GetMessage(MessageTypes.HEARTBEAT);
                // When there is no SENDER item, the method returns null, even though the message
                // type was HEARTBEAT.
                XmlUlmContext.XmlItem itmSender = ulm.Ulm.GetSingleItemOrNull("SENDER");
                if (itmSender != null)
                {
                    // Hostname, IP, user name and agent version are copied from the SENDER
                    // attributes as they are; the idle time comes from a message PARAM, with
                    // double.Parse as the converter and 0 as the default value.
                    var machine = new BravaTia.Server.VO.AgentComputer
                    {
                        Hostname = itmSender.GetAttribute("hostname"),
                        IP = itmSender.GetAttribute("hostip"),
                        UserName = itmSender.GetAttribute("username"),
                        AgentVersion = itmSender.GetAttribute("agentversion"),
                        UserIdleTime = msg.GetParam("useridletime", double.Parse, default(double))
                    };
                    return machine;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the agent project identifier (for license tagging)
        /// </summary>
        public int? GetAgentProjectID()
        {
            // Stays null when the message type does not match, when the PARAM is absent or blank,
            // or when its text is "-1".
            int? projectID = null;
            if (_typeOfMessage == MessageTypes.HEARTBEAT || _typeOfMessage == MessageTypes.AGENT)
            {
                // The XPath begins with "//", so the search runs from the document root, not from
                // the first MESSAGE element used as the context. If the document has no MESSAGE
                // element, the indexer returns null and this line throws NullReferenceException.
                var paramProjectID = _xmlDoc.GetElementsByTagName("MESSAGE")[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='projectid']");
                // The text is trimmed only for these checks. Convert.ToInt32 accepts surrounding
                // whitespace, so " 42 " gives 42, while a non-numeric value such as "abc" throws
                // FormatException.
                if (paramProjectID != null && paramProjectID.InnerText.Trim() != "" && paramProjectID.InnerText.Trim() != "-1")
                {
                    projectID = Convert.ToInt32(paramProjectID.InnerText);
                }
            }
            return projectID;
        }

        /// <summary>
        /// Gets the agent local environment project variable value (for license tagging)
        /// </summary>
        public string GetAgentLocalEnvironmentProjectValue()
        {
            string paramLocalEnvironmentProject = null;

            // Unlike GetAgentProjectID, only HEARTBEAT messages are read here; AGENT messages
            // return null.
            if (_typeOfMessage == MessageTypes.HEARTBEAT )
            {
                var paramProjectID = _xmlDoc.GetElementsByTagName("MESSAGE")[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='localvariableprojectname']");
                // Blank or whitespace-only text is treated as absent. A non-blank value is
                // returned untrimmed.
                if (paramProjectID != null && paramProjectID.InnerText.Trim() != "")
                {
                    paramLocalEnvironmentProject = paramProjectID.InnerText;
                }
            }
            return paramLocalEnvironmentProject;
        }

        /// <summary>
        /// This method retrieves most recent update time of the Monitored Processes get run on agent.
        /// </summary>
        /// <returns>DateTime object or null if update time is not specified.</returns>
        public DateTime? GetRecentMonitoredProcessUpdateUTC()
        {
            DateTime? recentMonitoredProcessUpdateTime = null;
            if (_typeOfMessage == MessageTypes.HEARTBEAT)
            {
                // Queried on the document itself, so no MESSAGE element needs to exist; a missing
                // PARAM simply leaves the result null.
                var recentMonitoredProcessUpdateParam = _xmlDoc.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='recent_monitored_process_update_utc']");
                if (recentMonitoredProcessUpdateParam != null && recentMonitoredProcessUpdateParam.InnerText.Trim() != "")
                {
                    recentMonitoredProcessUpdateTime = Tools.Num2Date(Convert.ToDouble(recentMonitoredProcessUpdateParam.InnerText), utc: true);
                }
            }
            return recentMonitoredProcessUpdateTime;
        }
                

        /// <summary>
        /// Gets all the process information of the application startup/shutdown messages.
        /// </summary>
        /// <returns>
        /// Process object with the process information.
        /// Null if called for messages with other types.
        /// Null if was not possible to get valid process information.
        /// </returns>
        public (DateTime utc, List<ProcessCycleInfo> info) GetProcessCycleInfo(log4net.ILog logger = null)
        {
            // Falls back to the class logger, so callers may omit the argument.
            logger = logger ?? _logger;
            // DateTime.MinValue is returned as the send time whenever the SENDER element has no
            // agentutc attribute.
            var requestSentTimeUtc = DateTime.MinValue;
            // The list stays null when the message type does not match. It becomes an empty list
            // when the type matches but there is no SENDER or no qualifying MESSAGE.
            List<ProcessCycleInfo> processCycles = null;
            if (_typeOfMessage == MessageTypes.APPLICATIONSTARTUP ||
                _typeOfMessage == MessageTypes.APPLICATION_CYCLE ||
                _typeOfMessage == MessageTypes.ProcessCycleInfo || _typeOfMessage == MessageTypes.AsyncProcessCycleInfo)
            {
                processCycles = new List<ProcessCycleInfo>();
                var senderNode = _xmlDoc.SelectSingleNode("//ULM/SENDER");
                if (senderNode != null)
                {
                    string username = string.Empty;
                    string sessionid = null;
                    string hostname = null;
                    if (senderNode.Attributes["username"] != null)
                    {
                        username = senderNode.Attributes["username"].Value;
                    }
                    
                    if (senderNode.Attributes["sessionid"] != null)
                    {
                        sessionid = senderNode.Attributes["sessionid"].Value;
                    }

                    if(senderNode.Attributes["agentutc"] != null)
                    {
                        // Uses the round-trip "o" pattern with RoundtripKind, so a value ending in
                        // "Z" yields DateTimeKind.Utc and a value without any offset yields
                        // Unspecified. Any other layout throws FormatException.
                        requestSentTimeUtc=DateTime.ParseExact(senderNode.Attributes["agentutc"].Value, "o",CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    }

                    // The hostname attribute is required; without it, this line throws
                    // NullReferenceException. The name is lower-cased with the current culture and
                    // shared by every cycle record built below.
                    hostname = senderNode.Attributes["hostname"].Value.ToLower();
                    // Absolute path: every MESSAGE under ULM is visited, so one document can
                    // produce several cycle records.
                    var messageNode = _xmlDoc.SelectNodes("//ULM/MESSAGE");
                    if(messageNode != null && messageNode.Count > 0)
                    {
                        foreach (XmlNode mc in messageNode)
                        {
                            // A MESSAGE without a type attribute gives null here and is skipped by
                            // the next check.
                            var type = mc.Attributes?["type"]?.Value.Trim();
                            // Only startup and cycle messages become records, even when the
                            // document type is ProcessCycleInfo or AsyncProcessCycleInfo; any
                            // other MESSAGE inside such a document is ignored.
                            if(type != MessageTypes.APPLICATIONSTARTUP.ToString() && type != MessageTypes.APPLICATION_CYCLE.ToString())
                            {
                                continue;
                            }

                            // User, session and workstation come from the single SENDER, so all
                            // records from one document share them.
                            var processCycleInfo = new ProcessCycleInfo();
                            processCycleInfo.ProcessUser = username;
                            processCycleInfo.SessionID = sessionid;
                            processCycleInfo.Workstation = hostname;
                            // PROCESS is looked up relative to this MESSAGE; if it is missing, the
                            // next line throws NullReferenceException.
                            var processNode = mc.SelectSingleNode("./PROCESS");

                            // The id, name and release_method attributes are required. Enum.Parse
                            // is case-sensitive and throws ArgumentException for a name that is
                            // not a LicenseReleaseMethod member, although it also accepts numeric
                            // text.
                            processCycleInfo.ProcessID = Convert.ToInt32(processNode.Attributes["id"].Value);
                            processCycleInfo.ProcessName = processNode.Attributes["name"].Value;
                            processCycleInfo.ReleaseMethod = (LicenseReleaseMethod)Enum.Parse(typeof(LicenseReleaseMethod), processNode.Attributes["release_method"].Value);
                            if (processNode.Attributes["idle_time"] != null)
                            {
                                // InvariantCulture.NumberFormat makes "12.5" parse as twelve and a
                                // half, whatever the server locale.
                                processCycleInfo.IdleTime = Convert.ToDouble(processNode.Attributes["idle_time"].Value, CultureInfo.InvariantCulture.NumberFormat);
                            }

                            if (processNode.Attributes["user_idle_time"] != null)
                            {
                                processCycleInfo.UserIdleTime = Convert.ToDouble(processNode.Attributes["user_idle_time"].Value, CultureInfo.InvariantCulture.NumberFormat);
                            }

                            if (processNode.Attributes["process_start_idle_time_utc"] != null)
                            {
                                if(processNode.Attributes["process_start_idle_time_utc"].Value.Trim() != "")
                                {
                                    // The numeric attribute is turned into a date through
                                    // Tools.Num2Date with utc set to true, then passed through
                                    // ClearMilliseconds. The same two steps are applied to the
                                    // start, sample, exit and suspension times.
                                    processCycleInfo.IdleStartTimeUTC = Tools.Num2Date(Convert.ToDouble(processNode.Attributes["process_start_idle_time_utc"].Value,
                                    CultureInfo.InvariantCulture.NumberFormat), utc: true);
                                    processCycleInfo.IdleStartTimeUTC = processCycleInfo.IdleStartTimeUTC?.ClearMilliseconds();
                                }

                            }

                            if (processNode.Attributes["process_start_time_utc"] != null)
                            {
                                processCycleInfo.StartTimeUTC = Tools.Num2Date(Convert.ToDouble(processNode.Attributes["process_start_time_utc"].Value,
                                    CultureInfo.InvariantCulture.NumberFormat), utc: true);
                                processCycleInfo.StartTimeUTC = processCycleInfo.StartTimeUTC.ClearMilliseconds();
                            }

                            if (processNode.Attributes["process_sample_time_utc"] != null)
                            {
                                processCycleInfo.SampleTimeUTC = Tools.Num2Date(Convert.ToDouble(processNode.Attributes["process_sample_time_utc"].Value, CultureInfo.InvariantCulture.NumberFormat), utc: true);
                                processCycleInfo.SampleTimeUTC = processCycleInfo.SampleTimeUTC?.ClearMilliseconds();
                            }

                            if (processNode.Attributes["is_suspended"] != null)
                            {
                                // Convert.ToBoolean accepts "true" or "False" in any letter case,
                                // but throws FormatException for values such as "1" or "yes". The
                                // same rule applies to process_exited.
                                processCycleInfo.IsSuspended = Convert.ToBoolean(processNode.Attributes["is_suspended"].Value);
                            }

                            if (processNode.Attributes["vendor"]  != null)
                            {
                                processCycleInfo.Vendor= processNode.Attributes["vendor"].Value;
                            }

                            if (processNode.Attributes["process_exited"] != null)
                            {
                                processCycleInfo.HasExited = Convert.ToBoolean(processNode.Attributes["process_exited"].Value);
                            }

                            // Exit time, suspension time, closed document and shutdown reason are
                            // read only when the process has exited or is suspended. Otherwise
                            // these attributes are ignored, even if present.
                            if (processCycleInfo.HasExited || processCycleInfo.IsSuspended)
                            {
                                if (processNode.Attributes["process_exit_time"] != null && processNode.Attributes["process_exit_time"].Value.Trim() != "")
                                {
                                    processCycleInfo.ExitTime = Tools.Num2Date(Convert.ToDouble(processNode.Attributes["process_exit_time"].Value, CultureInfo.InvariantCulture.NumberFormat), utc: true).ClearMilliseconds();
                                    processCycleInfo.ExitTime.ClearMilliseconds();
                                }

                                if (processNode.Attributes["process_suspension_time"] != null && processNode.Attributes["process_suspension_time"].Value.Trim() != "")
                                {
                                    processCycleInfo.SuspendTime = Tools.Num2Date(Convert.ToDouble(processNode.Attributes["process_suspension_time"].Value, CultureInfo.InvariantCulture.NumberFormat), utc: true);
                                    processCycleInfo.SuspendTime = processCycleInfo.SuspendTime.ClearMilliseconds();
                                }

                                if(processNode.Attributes["closed_document_path"] != null) {
                                    processCycleInfo.ClosedDocumentPath = processNode.Attributes["closed_document_path"].Value;
                                } 

                                // TryParse with ignoreCase set to true lets "normal" match a
                                // member named Normal. An unknown value leaves ShutdownReason at
                                // its default instead of throwing, unlike the Enum.Parse calls
                                // elsewhere.
                                if (processNode.Attributes["shutdown_reason"] != null &&
                                    Enum.TryParse<ShutdownReasons>(processNode.Attributes["shutdown_reason"].Value, true, out var shutdownReason))
                                {
                                    processCycleInfo.ShutdownReason = shutdownReason;
                                }
                            }

                            // ExtensionInfo is created only when this MESSAGE has an
                            // EXTENSION_INFO child, so callers must allow it to be null.
                            var extensionCycleInfoNode = mc.SelectSingleNode("./EXTENSION_INFO");
                            if (extensionCycleInfoNode != null)
                            {
                                processCycleInfo.ExtensionInfo = new ExtensionCycleInfo();
                                var products = extensionCycleInfoNode.SelectNodes("./PARAM[@type='product']");
                                if(products != null && products.Count > 0)
                                {
                                    // The Products list is created only when at least one product
                                    // PARAM exists; otherwise it keeps the value given by the
                                    // ExtensionCycleInfo constructor.
                                    processCycleInfo.ExtensionInfo.Products = new List<ProcessProduct>();
                                    for (int i = 0; i < products.Count; i++)
                                    {
                                        var productNode = new ProcessProduct();
                                        productNode.ProductName = products[i].InnerText;
                                        // Every product gets UpdateFlag '1', the same value
                                        // GetProcess assigns.
                                        productNode.UpdateFlag = '1';
                                        processCycleInfo.ExtensionInfo.Products.Add(productNode);
                                    }
                                }

                                var licenseTypeNode = extensionCycleInfoNode.SelectSingleNode("./PARAM[@type='license_type']");
                                if (licenseTypeNode != null)
                                {
                                    // Parsed with case-sensitive Enum.Parse, so an unknown license
                                    // type throws ArgumentException and aborts the whole call.
                                    processCycleInfo.ExtensionInfo.LicenseType = (LicenseTypes)Enum.Parse(typeof(LicenseTypes), licenseTypeNode.InnerText);
                                }

                                var documentPathNode = extensionCycleInfoNode.SelectSingleNode("./PARAM[@type='documentpath']");
                                if (documentPathNode != null)
                                {
                                    processCycleInfo.ExtensionInfo.DocumentPath = documentPathNode.InnerText;
                                }

                                var cloudUsernameNode = extensionCycleInfoNode.SelectSingleNode("./PARAM[@type='user_name']");
                                // Whitespace-only user names and workstations are ignored, so
                                // these fields stay unset rather than holding blanks.
                                if (cloudUsernameNode != null && !cloudUsernameNode.InnerText.IsNullOrWhiteSpace())
                                {
                                    processCycleInfo.ExtensionInfo.CloudUsername = cloudUsernameNode.InnerText;
                                }

                                var cloudWorkstationNode = extensionCycleInfoNode.SelectSingleNode("./PARAM[@type='workstation']");
                                if (cloudWorkstationNode != null && !cloudWorkstationNode.InnerText.IsNullOrWhiteSpace())
                                {
                                    processCycleInfo.ExtensionInfo.CloudWorkstation = cloudWorkstationNode.InnerText;
                                }

                                // The debug line is written only for cycles that carry extension
                                // info, because it sits inside that branch.
                                logger.DebugFormat("process_start_time_utc: {0} vendor: {1} license type: {2}",
                                    processCycleInfo.StartTimeUTC.ToString("G"),
                                    processCycleInfo.Vendor,
                                    processCycleInfo.ExtensionInfo?.LicenseType);
                            }

                            // Records are added in document order, one for each startup or cycle
                            // MESSAGE.
                            processCycles.Add(processCycleInfo);
                        }
                    }
                }
            }
            // Both parts are returned together, so the send time is available even when the list
            // is null or empty.
            return (requestSentTimeUtc, processCycles);
        }

        /// <summary>
        /// Gets the process.
        /// </summary>
        /// <returns>Process object with the process information.
        /// Null if called for messages with other types.
        /// Null if was not possible to get valid process information</returns>
        public AgentProcess GetProcess(log4net.ILog logger)
        {
            AgentProcess process = null;
            // For any other message type, the method returns null without touching the document.
            if (_typeOfMessage == MessageTypes.CHECKOUT ||          // One of the following message types
                _typeOfMessage == MessageTypes.PROCESS_HEARTBEAT ||
                _typeOfMessage == MessageTypes.CHECKIN ||
                // the types AgentsListener reads the process of (ProcessShuttingDown/LicenseReleasedRequest)
                _typeOfMessage == MessageTypes.AgentShuttingDown || _typeOfMessage == MessageTypes.AgentLicenseReleased)
            {
                XmlNodeList nodeProcessID = _xmlDoc.GetElementsByTagName("SENDER");
                // Exactly one SENDER is required; none or several make the method return null.
                if (nodeProcessID != null && nodeProcessID.Count == 1)
                {
                    // process_id and process_name are required: a missing one throws
                    // NullReferenceException, and a non-numeric id throws FormatException.
                    int processID = Convert.ToInt32(nodeProcessID[0].Attributes["process_id"].Value);      // Getting process ID
                    string processName = nodeProcessID[0].Attributes["process_name"].Value;                // Getting process name

                    process = new AgentProcess();
                    process.ProcessID = processID;
                    process.ProcessName = processName;

                    string username = "";

                    // ProcessUser is assigned only when a username attribute exists; otherwise it
                    // keeps the AgentProcess default.
                    if (nodeProcessID[0].Attributes["username"] != null)
                    {
                        username = nodeProcessID[0].Attributes["username"].Value;
                        process.ProcessUser = new UserHeader(username, EntityCreationSource.Unknown);
                    }

                    string sessionid = "";

                    if (nodeProcessID[0].Attributes["sessionid"] != null)
                    {
                        sessionid = nodeProcessID[0].Attributes["sessionid"].Value;      // Getting session ID
                        process.SessionID = sessionid;
                    }
                    // Unlike username and sessionid, hostname is read without a presence check, so
                    // a SENDER without it throws NullReferenceException. The value is lower-cased.
                    process.Workstation = nodeProcessID[0].Attributes["hostname"].Value.ToLower();

                    XmlNodeList nodeMsg = _xmlDoc.GetElementsByTagName("MESSAGE");

                    // Because the XPath starts with "//", products are collected from every
                    // MESSAGE in the document, not only the first one. Each product PARAM's text
                    // becomes one ProcessProduct.
                    var nodeProducts = nodeMsg[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='product']");       // Getting all products involved within the check-out

                    if (nodeProducts != null)
                    {
                        for (int i = 0; i < nodeProducts.Count; i++)
                        {
                            ProcessProduct product = new ProcessProduct();
                            product.ProductName = nodeProducts[i].InnerText;
                            product.UpdateFlag = '1';
                            process.AddProduct(product);
                        }
                    }

                    var nodeIdleTime = nodeMsg[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='idletime']");     // Getting the idle time from the PARAM tag
                    if (nodeIdleTime != null)
                    {
                        process.IdleTime = Convert.ToDouble(nodeIdleTime.InnerText);                            // Setting the idle time
                    }
                    var nodeVendor = nodeMsg[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='vendor']");
                    if (nodeVendor != null)
                    {
                        process.Vendor = nodeVendor.InnerText;
                    }

                    var nodeLicenseType = nodeMsg[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='license_type']");
                    if (nodeLicenseType != null)
                    {
                        // Case-sensitive Enum.Parse, so an unknown license type throws
                        // ArgumentException.
                        process.LicenseType = (LicenseTypes)Enum.Parse(typeof(LicenseTypes), nodeLicenseType.InnerText);
                    }

                    var nodeStartTime = nodeMsg[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='utcstarttime']");
                    if (nodeStartTime != null)
                    {
                        process.StartTimeUTC = Tools.Num2Date(Convert.ToDouble(nodeStartTime.InnerText,
                                CultureInfo.InvariantCulture.NumberFormat), utc: true);
                    }

                    var nodeClosingTime = nodeMsg[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='closingtime']");
                    if (nodeClosingTime != null)
                    {
                        // The closingtime PARAM is stored as LastHeartbeatUTC, after the same
                        // Num2Date conversion used for the start time.
                        process.LastHeartbeatUTC = Tools.Num2Date(Convert.ToDouble(nodeClosingTime.InnerText,
                                CultureInfo.InvariantCulture.NumberFormat), utc: true);
                    }

                    // The logger parameter is used without a null check, unlike
                    // GetProcessCycleInfo, so passing null throws here.
                    logger.DebugFormatEx(
                        $"utcstarttime: {process.StartTimeUTC} vendor: {process.Vendor} license type: {process.LicenseType}");
                }
            }
            return process;
        }

        /// <summary>
        /// Gets the document path of a feature being checked   - Not including "type=extension"
        /// </summary>
        /// <returns></returns>
        public string GetDocumentPath()
        {
            string document = null;

            if (_typeOfMessage == MessageTypes.CHECKOUT ||         // One of the following message types
                _typeOfMessage == MessageTypes.PROCESS_HEARTBEAT)
            {
                // The first documentpath PARAM under any ULM/MESSAGE is used. An empty element
                // returns "" rather than null, and a document without MESSAGE elements throws
                // NullReferenceException on the indexer result.
                XmlNode nodeDocument = _xmlDoc.GetElementsByTagName("MESSAGE")[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='documentpath']");      // Getting the document path from the PARAM tag
                if (nodeDocument != null)
                {
                    document = nodeDocument.InnerText;                                  // Setting the document path
                }
            }
            return document;
        }

        /// <summary>
        /// Gets the sender's user name.
        /// </summary>
        /// <returns></returns>
        public string GetSenderUserName()
        {
            // Three outcomes: "" when the type does not match or there is not exactly one SENDER,
            // null when that SENDER has no username attribute, and otherwise the trimmed name.
            string username = "";
            if ((_typeOfMessage == MessageTypes.PRODUCTLIST) ||
                (_typeOfMessage == MessageTypes.PING) ||
                (_typeOfMessage == MessageTypes.HEARTBEAT) ||
                (_typeOfMessage == MessageTypes.SERVERSESSIONDATA) ||
                (_typeOfMessage == MessageTypes.AGENT) ||
                (_typeOfMessage == MessageTypes.AGENTRESPONSE) ||
                // the agents' types whose handlers read the sender (project list, default project, add project)
                (_typeOfMessage == MessageTypes.GetProjectsListPerUser) ||
                (_typeOfMessage == MessageTypes.ReqSetDefaultProject) ||
                (_typeOfMessage == MessageTypes.AddProject)
                )
            {
                XmlNodeList nodeList = _xmlDoc.GetElementsByTagName("SENDER");
                if (nodeList != null && nodeList.Count == 1)
                {
                    username = nodeList[0].Attributes["username"]?.Value?.Trim();
                }
            }
            return username;
        }

        /// <summary>
        /// Gets the license utilization request.
        /// </summary>
        /// <returns></returns>
        public LicenseUtilizationRequest GetLicenseUtilizationRequest()
        {
            LicenseUtilizationRequest request = null;

            if (_typeOfMessage == MessageTypes.LICENSE_UTIL)
            {
                // A request object is returned for LICENSE_UTIL even when it has no parameters at
                // all. Other message types get null.
                request = new LicenseUtilizationRequest();
                
                XmlNodeList nodeFeature = _xmlDoc.SelectNodes("//ULM/PARAMETERS/FEATURE");
                // When no FEATURE element exists, Features is left as the constructor set it.
                if (nodeFeature != null && nodeFeature.Count > 0)                   // Checking if features were specified; if not - all features are requested
                {
                    request.Features = new List<FeatureVendorServer>();

                    foreach (XmlNode node in nodeFeature)
                    {
                        FeatureVendorServer feature = new FeatureVendorServer();

                        // Missing or blank attributes leave the matching FeatureVendorServer
                        // property unset. Non-blank values are stored untrimmed.
                        if (node.Attributes["server"] != null && node.Attributes["server"].Value.Trim() != "")
                        {
                            feature.Server = node.Attributes["server"].Value;
                        }
                        if (node.Attributes["vendor"] != null && node.Attributes["vendor"].Value.Trim() != "")
                        {
                            feature.Vendor = node.Attributes["vendor"].Value;
                        }
                        if (node.Attributes["feature"] != null && node.Attributes["feature"].Value.Trim() != "")
                        {
                            feature.Feature = node.Attributes["feature"].Value;
                        }
                        if (node.Attributes["version"] != null && node.Attributes["version"].Value.Trim() != "")
                        {
                            feature.Version = node.Attributes["version"].Value;
                        }
                        // The license_type attribute is interpreted by ParseLicenseTypeAttribute,
                        // which is not part of this file.
                        feature.LicenseType = ParseLicenseTypeAttribute(node, "license_type");

                        request.Features.Add(feature);
                    }
                }

                // The default start is the smallest value SQL Server's datetime type can hold, so
                // an absent start_time means no lower bound and still fits that column type.
                request.StartTimeUTC = SqlDateTime.MinValue.Value;
                // The path starts with a single "/", so ULM must be the root element, and
                // "/text()" picks the PARAM's first text node. An empty PARAM therefore has no
                // text node and keeps the default.
                var nodeStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (nodeStartTime != null && nodeStartTime.Value.Trim() != "")
                {
                    // A non-blank value is trimmed and handed to
                    // ConvertDateTimeFromUserTimeZoneToUTC; the result is stored as the UTC start.
                    request.StartTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeStartTime.Value.Trim());
                }

                request.EndTimeUTC = DateTime.UtcNow;                               // If the end time is not set in the request - use the current server time as end time
                var nodeEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (nodeEndTime != null && nodeEndTime.Value.Trim() != "")
                {
                    request.EndTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeEndTime.Value.Trim());
                }

                var nodeIgnoreWeekends = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='ignore_weekends']");
                var ignoreWeekends = false;
                if (nodeIgnoreWeekends != null && nodeIgnoreWeekends.InnerText.Trim() != "")
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case; "1" or "yes" throw
                    // FormatException instead of falling back to false.
                    ignoreWeekends = Convert.ToBoolean(nodeIgnoreWeekends.InnerText.Trim());
                }
                request.IgnoreWeekends = ignoreWeekends;

                // The same local variable is reused to read the consider_working_hours PARAM. The
                // flag defaults to false when that PARAM is missing or blank.
                nodeIgnoreWeekends = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='consider_working_hours']");
                var considerWorkingHoursOnly = false;
                if (nodeIgnoreWeekends != null && nodeIgnoreWeekends.InnerText.Trim() != "")
                {
                    considerWorkingHoursOnly = Convert.ToBoolean(nodeIgnoreWeekends.InnerText.Trim());
                }
                request.ConsiderWorkingHoursOnly = considerWorkingHoursOnly;

                // License types come from LICENSE_TYPE elements through ParseLicenseTypes, the
                // same helper used by GetLicenseNotInUseRequest.
                request.LicenseTypes = ParseLicenseTypes("//ULM/PARAMETERS/LICENSE_TYPE");

                var additionalKeyNodes = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                // The list is created as soon as one ADDITIONAL_KEY node exists, so nodes " A "
                // and "  " produce a list holding only "A", and all-blank nodes produce an empty
                // list rather than none.
                if (additionalKeyNodes != null && additionalKeyNodes.Count > 0)
                {
                    request.AdditionalKey = new List<string>();
                    foreach (XmlNode keyNode in additionalKeyNodes)
                    {
                        if (!String.IsNullOrWhiteSpace(keyNode.InnerText.Trim()))
                        {
                            request.AdditionalKey.Add(keyNode.InnerText.Trim());
                        }
                    }
                }

            }
            return request;
        }

        /// <summary>
        /// Gets the request for licenses that are not in use.
        /// </summary>
        /// <returns></returns>
        public LicenseNotInUseRequest GetLicenseNotInUseRequest()
        {
            LicenseNotInUseRequest request = null;
            // Same start and end defaults as GetLicenseUtilizationRequest. Server and vendor text
            // is stored untrimmed and may be empty.
            if (_typeOfMessage == MessageTypes.LICENSE_NOT_IN_USE)
            {
                request = new LicenseNotInUseRequest();
                var nodeServerName = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                var nodeVendor = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='vendor']");
                if (nodeServerName != null)
                {
                    request.ServerName = nodeServerName.InnerText;
                }

                request.StartTimeUTC = SqlDateTime.MinValue.Value;
                var nodeStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (nodeStartTime != null && nodeStartTime.Value.Trim() != "")
                {
                    request.StartTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeStartTime.Value.Trim());
                }

                request.EndTimeUTC = DateTime.UtcNow;
                var nodeEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (nodeEndTime != null && nodeEndTime.Value.Trim() != "")
                {
                    request.EndTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeEndTime.Value.Trim());
                }

                if (nodeVendor != null)
                {
                    request.Vendor = nodeVendor.InnerText;
                }
                // Paging comes from the request header parsed by the base class.
                request.Paging = this.Paging;
                request.LicenseTypes = ParseLicenseTypes("//ULM/PARAMETERS/LICENSE_TYPE");

                var additionalKeyNodes = _xmlDoc.SelectNodes("/ULM/PARAMETERS/ADDITIONAL_KEY");
                if (additionalKeyNodes != null && additionalKeyNodes.Count > 0)
                {
                    request.AdditionalKey = new List<string>();
                    foreach (XmlNode keyNode in additionalKeyNodes)
                    {
                        if (!String.IsNullOrWhiteSpace(keyNode.InnerText.Trim()))
                        {
                            request.AdditionalKey.Add(keyNode.InnerText.Trim());
                        }
                    }
                }
            }
            return request;
        }

        /// <summary>
        /// Gets the license audit request.
        /// </summary>
        /// <returns></returns>
        public LicenseAuditRequest GetLicenseAuditRequest()
        {
            LicenseAuditRequest request = null;
            // Built like GetLicenseNotInUseRequest plus a feature filter, but without license
            // types or additional keys. Absent server, vendor or feature PARAMs leave those
            // properties unset.
            if (_typeOfMessage == MessageTypes.LICENSE_AUDIT)
            {
                request = new LicenseAuditRequest();
                var nodeServerName = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                var nodeVendor = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='vendor']");
                var nodeFeature = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='feature']");
                if (nodeServerName != null)
                {
                    request.ServerName = nodeServerName.InnerText;
                }

                request.StartTimeUTC = SqlDateTime.MinValue.Value;
                var nodeStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (nodeStartTime != null && nodeStartTime.Value.Trim() != "")
                {
                    request.StartTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeStartTime.Value.Trim());
                }

                request.EndTimeUTC = DateTime.UtcNow;
                var nodeEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (nodeEndTime != null && nodeEndTime.Value.Trim() != "")
                {
                    request.EndTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeEndTime.Value.Trim());
                }

                if (nodeVendor != null)
                {
                    request.Vendor = nodeVendor.InnerText;
                }
                if (nodeFeature != null)
                {
                    request.FeatureName = nodeFeature.InnerText;
                }
                request.Paging = this.Paging;
            }
            return request;
        }

        /// <summary>
        /// Get summary audit request.
        /// </summary>
        /// <returns></returns>
        public LicenseAuditRequest GetSummaryAuditRequest()
        {
            // Unlike GetLicenseAuditRequest, absent server, vendor or feature PARAMs become ""
            // before reaching the constructor, so these fields are never left unset.
            LicenseAuditRequest request = null;
            if (_typeOfMessage == MessageTypes.LICENSE_SUMMARY_AUDIT)
            {
                var nodeServerName = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                var nodeVendor = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='vendor']");
                var nodeFeature = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='feature']");
                string serverName = "";
                if (nodeServerName != null)
                {
                    serverName = nodeServerName.InnerText;
                }
                DateTime startTimeUTC = SqlDateTime.MinValue.Value;
                var nodeStartTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (nodeStartTime != null && nodeStartTime.Value.Trim() != "")
                {
                    startTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeStartTime.Value.Trim());
                }

                DateTime endTimeUTC = DateTime.UtcNow;
                var nodeEndTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (nodeEndTime != null && nodeEndTime.Value.Trim() != "")
                {
                    endTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeEndTime.Value.Trim());
                }
                string vendor = "";
                if (nodeVendor != null)
                {
                    vendor = nodeVendor.InnerText;
                }
                string feature = "";
                if (nodeFeature != null)
                {
                    feature = nodeFeature.InnerText;
                }
                request = new LicenseAuditRequest(serverName, startTimeUTC, endTimeUTC, vendor, feature);
                request.Paging = this.Paging;
            }
            return request;
        }

        /// <summary>
        /// Gets the kill license request.
        /// </summary>
        /// <returns></returns>
        public KillLicenseRequest GetRemoveLicenseRequest()
        {
            KillLicenseRequest request = null;

            // Product, server and handle default to "" when their PARAMs are absent, so a
            // KILL_LICENSE message with no parameters still yields a request, with all three
            // values empty.
            if (_typeOfMessage == MessageTypes.KILL_LICENSE)
            {
                var nodeProduct = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='product']");
                var nodeLicenseServer = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                var nodeCheckOutHandle = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='handle']");
                
                string productName = "";
                if (nodeProduct != null)
                {
                    productName = nodeProduct.InnerText;
                }
                
                string licenseServerName = "";
                if (nodeLicenseServer != null)
                {
                    licenseServerName = nodeLicenseServer.InnerText;
                }
                
                string checkOutHandle = "";
                if (nodeCheckOutHandle != null)
                {
                    checkOutHandle = nodeCheckOutHandle.InnerText;
                }
                
                request = new KillLicenseRequest
                {
                    Handle = checkOutHandle,
                    LicenseServerName = licenseServerName,
                    ProductName = productName
                };
            }
            return request;
        }

        /// <summary>
        /// Gets the statistics request 2.
        /// </summary>
        /// <returns></returns>
        public StatisticsRequest2 GetStatisticsRequest2()
        {
            // A request object is always returned, never null. For other message types, or when
            // request_time_utc is missing or blank, RequestTimeUTC keeps the constructor's value.
            var request = new StatisticsRequest2();
            if (_typeOfMessage == MessageTypes.STATISTICS_2)
            {
                var nodeRequestTime = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='request_time_utc']/text()");
                if (nodeRequestTime != null && nodeRequestTime.Value.Trim() != "")
                {
                    request.RequestTimeUTC = this.ConvertDateTimeFromUserTimeZoneToUTC(nodeRequestTime.Value.Trim());
                }
            }
            return request;
        }

        public UsersListRequest GetUsersListRequest()
        {
            var request = new UsersListRequest();
            // Always returns a request. The prefix PARAM sits directly under ULM and is matched by
            // its type attribute, not by name as in the report requests.
            if (_typeOfMessage == MessageTypes.USERS_LIST)
            {
                var pattern = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='prefix']/text()");
                // An empty prefix PARAM has no text node, so Prefix stays as the constructor set
                // it rather than becoming "".
                if (pattern != null)
                {
                    request.Prefix = pattern.Value;
                }
            }
            return request;
        }

        /// <summary>
        /// Gets workstation list request.
        /// </summary>
        /// <returns></returns>
        public WorkstationsListRequest GetWorkstationListRequest()
        {
            var request = new WorkstationsListRequest();
            // Reads the prefix the same way as GetUsersListRequest; only the expected message type
            // and the result class differ.
            if (_typeOfMessage == MessageTypes.WORKSTATIONS_LIST)
            {
                var pattern = _xmlDoc.SelectSingleNode("//ULM/PARAM[@type='prefix']/text()");
                if (pattern != null)
                {
                    request.Prefix = pattern.Value;
                }
            }
            return request;
        }


        /// <summary>
        /// Gets the full users' details list request.
        /// </summary>
        /// <returns></returns>
        public FullUsersListRequest GetFullUsersListRequest()
        {
            var request = new FullUsersListRequest();
            if (_typeOfMessage == MessageTypes.USERS_FULL_LIST)
            {
                // Searches the whole document by tag name and uses only the first match; further
                // DISPLAY_DISABLED elements are ignored.
                var nodeListDisplayDisabled = _xmlDoc.GetElementsByTagName("DISPLAY_DISABLED");
                if (nodeListDisplayDisabled.Count == 0)
                {
                    return request;
                }
                var node = nodeListDisplayDisabled[0];
                // A "DISPLAY_DISABLED" node without a value keeps the default
                if (node.Attributes["value"] == null)
                {
                    return request;
                }
                var strValue = node.Attributes["value"].Value;
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case; any other text
                    // throws and is caught below.
                    request.BShowDisabled = Convert.ToBoolean(strValue);
                }
                catch
                {
                    return request; //Set default - false.
                }
            }
            return request;
        }
        #endregion
    }
}
