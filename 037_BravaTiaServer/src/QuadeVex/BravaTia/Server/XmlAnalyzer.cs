/*
 * Parses one incoming message string into an XML document and exposes typed readers for it. The
 * constructor loads the text, then works out the message type from the single MESSAGE element's
 * type attribute and the optional /ULM/MESSAGE/@format value. Both are stored once and never
 * change. Callers check TypeOfMessage and call the matching Get method. Each Get method re-checks
 * the type and returns null, an empty string or a default request object when the type doesn't
 * match. Getters read SENDER and PARAM elements straight from the stored document, so a missing
 * required attribute surfaces as an exception to the caller.
 */
using System;
using System.Xml;
using System.Globalization;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Shared.VO;
using log4net;

namespace QuadeVex.BravaTia.Server
{
    public class XmlAnalyzer
    {
        /// <summary>
        /// Static, so one logger is shared by every instance; only the date-parsing fallbacks write
        /// to it.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(XmlAnalyzer));

        /// <summary>
        /// Becomes null when loading or type detection fails; getters rely on the type check to
        /// avoid touching it then.
        /// </summary>
        private XmlDocument _xmlDoc;
        private MessageTypes _typeOfMessage;
        private string _xslFormat;

        public XmlAnalyzer(string message)
        {
            // Defaults are set before parsing, so any failure below leaves the type as MT_XMLDOC
            // and the format as an empty string.
            _typeOfMessage = MessageTypes.MT_XMLDOC;
            _xslFormat = "";
            _xmlDoc = new XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities referenced by the
            // message.
            _xmlDoc.XmlResolver = null;
            try
            {
                _xmlDoc.LoadXml(message);
                // Type detection runs before format lookup, so an exception from it skips
                // GetXslFormat and leaves the format empty.
                _typeOfMessage = GetTypeOfMessage();
                _xslFormat = GetXslFormat();
            }
            catch
            {
                // The type stays MT_XMLDOC here, and no getter below matches that value, so none
                // of them dereferences the null document.
                _xmlDoc = null;
            }
        }

        public MessageTypes TypeOfMessage
        {
            get { return _typeOfMessage; }
        }

        public string XslFormat        
        {
            get { return _xslFormat; }
        }

        private MessageTypes GetTypeOfMessage()
        {
            MessageTypes type = MessageTypes.MT_XMLDOC;
            if (_xmlDoc != null)
            {
                // GetElementsByTagName finds MESSAGE at any depth. Exactly one is required; zero
                // or several leave the type as MT_XMLDOC.
                XmlNodeList messageNodeList = _xmlDoc.GetElementsByTagName("MESSAGE");
                if(messageNodeList.Count == 1)
                {
                    // A missing type attribute throws NullReferenceException, and an unknown name
                    // makes Enum.Parse throw. The constructor catches both, treating the message
                    // as unparseable.
                    string result = messageNodeList[0].Attributes["type"].Value;
                    // The parse ignores case, so "mt_alive" yields MT_ALIVE.
                    type = (QuadeVex.BravaTia.Shared.Enums.MessageTypes)Enum.Parse(typeof(QuadeVex.BravaTia.Shared.Enums.MessageTypes), result, true);
                }
            }
            
            return type;
        }

        private string GetXslFormat()
        {
            try
            {
                // If the format attribute is absent, SelectSingleNode returns null and reading
                // Value throws. The catch turns that into an empty format.
                return ((XmlAttribute)_xmlDoc.SelectSingleNode("/ULM/MESSAGE/@format")).Value;
            }
            catch
            {
                return "";
            }
        }

        public Agent GetAgent()
        {
            Agent outAgent = null;
            // Only alive messages carry agent data; every other type returns null.
            if (_typeOfMessage == QuadeVex.BravaTia.Shared.Enums.MessageTypes.MT_ALIVE)
            {
                XmlNodeList senderNodeList = _xmlDoc.GetElementsByTagName("SENDER");
                // Exactly one SENDER is required. Its hostname and hostip attributes must exist,
                // or the missing one throws NullReferenceException to the caller.
                if(senderNodeList!=null && senderNodeList.Count == 1)
                {
                    string hostName = senderNodeList[0].Attributes["hostname"].Value;
                    string hostIP = senderNodeList[0].Attributes["hostip"].Value;
                    XmlNodeList messageNodeList = _xmlDoc.GetElementsByTagName("MESSAGE");
                    // The XPath begins with //, so it searches the whole document rather than only
                    // under this MESSAGE node.
                    XmlNode idleTime = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='useridletime']");
                    outAgent = new Agent(hostName, hostIP);
                    if (idleTime != null)
                    {
                        outAgent.UserIdleTime = Convert.ToDouble(idleTime.InnerText);
                    }
                }                
            }
            return outAgent;
        }

        public AgentProcess GetProcess()
        {
            AgentProcess outAgentProcess = null;
            // Check-out and check-in messages both describe the sending process; GetClosedProcess
            // reads the extra check-in fields.
            if (_typeOfMessage == MessageTypes.MT_CHECKOUT || _typeOfMessage == MessageTypes.MT_CHECKIN)
            {
                XmlNodeList senderNodeList = _xmlDoc.GetElementsByTagName("SENDER");
                if (senderNodeList != null && senderNodeList.Count == 1)
                {
                    // process_id must hold integer text, or Convert.ToInt32 throws
                    // FormatException. process_name and, further down, hostname are also required.
                    int processId = Convert.ToInt32(senderNodeList[0].Attributes["process_id"].Value);
                    string processName = senderNodeList[0].Attributes["process_name"].Value;
                    outAgentProcess = new AgentProcess(processName, processId);
                    string userName = "";
                    // username and sessionid are optional; when absent, the AgentProcess keeps its
                    // own defaults for those properties.
                    if (senderNodeList[0].Attributes["username"] != null)
                    {
                        userName = senderNodeList[0].Attributes["username"].Value;
                        outAgentProcess.UserName = userName;
                    }
                    string sessionID = "";
                    if (senderNodeList[0].Attributes["sessionid"] != null)
                    {
                        sessionID = senderNodeList[0].Attributes["sessionid"].Value;
                        outAgentProcess.SessionID = sessionID;
                    }

                    outAgentProcess.HostName = senderNodeList[0].Attributes["hostname"].Value;

                    XmlNodeList messageNodeList = _xmlDoc.GetElementsByTagName("MESSAGE");
                    // Every product PARAM in the document is collected in document order. For
                    // example, two such PARAMs holding A and B add A then B to Products.
                    XmlNodeList productList = messageNodeList[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='product']");
                    if (productList != null)
                    {
                        for (int i = 0; i < productList.Count; i++)
                        {
                            outAgentProcess.Products.Add(productList[i].InnerText);
                        }
                    }
                    // idletime is optional; without it, IdleTime keeps whatever AgentProcess sets
                    // by default.
                    XmlNode idleTime = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='idletime']");
                    if (idleTime != null)
                    {
                        outAgentProcess.IdleTime = Convert.ToDouble(idleTime.InnerText);
                    }
                }            
            }
            return outAgentProcess;
        }

        public string GetSenderHostName()
        {
            string hostName = "";
            // Only status and check-out responses report a sender host. Other types, or a SENDER
            // count other than one, return an empty string.
            if (_typeOfMessage == MessageTypes.MT_STATUSRESPONSE  || _typeOfMessage == MessageTypes.MT_CHECKOUTRESPONSE)
            {
                XmlNodeList senderNodeList = _xmlDoc.GetElementsByTagName("SENDER");
                if (senderNodeList != null && senderNodeList.Count == 1)
                {
                    hostName = senderNodeList[0].Attributes["hostname"].Value;
                }
            }
            return hostName;
        }

        public LicenseUsageRequest GetLicenseUsageRequest()
        {
            LicenseUsageRequest request = null;
            // Every PARAM is optional here. A missing text value becomes an empty string and a
            // missing time becomes DateTime.MinValue, so a request is always built for this type.
            if (_typeOfMessage == MessageTypes.MT_LICUSAGE)
            {
                XmlNode productNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='product']");
                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='start_time']");
                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='end_time']");
                XmlNode resolutionNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='resolution']");
                string product = "";
                if (productNode != null)
                {
                    product = productNode.InnerText;
                }
                string server = "";
                if (serverNode != null)
                {
                    server = serverNode.InnerText;
                }
                // Times arrive with a period as the decimal separator, whatever the server culture.
                CultureInfo provider = new CultureInfo("en-US", true);
                DateTime startTime = DateTime.MinValue;
                if (startTimeNode != null)
                {
                    try
                    {
                        startTime = Tools.Num2Date(Convert.ToDouble(startTimeNode.InnerText, provider));
                        _logger.Debug("Start time: " + startTime.ToString("G"));
                    }
                    catch
                    {
                        _logger.Warn("Can't format start time: " + startTimeNode.InnerText);
                    }

                }
                DateTime endTime = DateTime.MinValue;
                if (endTimeNode != null)
                {
                    try
                    {
                        // Same handling as the start time; the two values are converted
                        // independently, so one can fail while the other succeeds.
                        endTime = Tools.Num2Date(Convert.ToDouble(endTimeNode.InnerText, provider));
                        _logger.Debug("End time: " + endTime.ToString("G"));
                    }
                    catch
                    {
                        _logger.Warn("Can't format end time: " + endTimeNode.InnerText);
                    }
                }
                string resolution = "";
                if (resolutionNode != null)
                {
                    resolution = resolutionNode.InnerText;
                }
                request = new LicenseUsageRequest(product, server, startTime, endTime, resolution);
            }
            return request;
        }

        public KillLicenseRequest GetRemoveLicenseRequest()
        {
            KillLicenseRequest request = null;
            // Missing PARAMs become empty strings. Note that the constructor call below takes
            // server before product, which is the reverse of the lookup order.
            if (_typeOfMessage == MessageTypes.MT_KILLMANAGED)
            {
                XmlNode productNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='product']");
                XmlNode serverNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='server']");
                XmlNode handleNode = _xmlDoc.SelectSingleNode("//ULM/PARAMETERS/PARAM[@name='handle']");
                string product = "";
                if (productNode != null)
                {
                    product = productNode.InnerText;
                }
                string server = "";
                if (serverNode != null)
                {
                    server = serverNode.InnerText;
                }
                string handle = "";
                if (handleNode != null)
                {
                    handle = handleNode.InnerText;
                }
                request = new KillLicenseRequest(server, product, handle);
            }
            return request;
        }

        public UnmanagedWorkstationsRequest GetUnmanagedWorkstationsRequest()
        {
            // No parameters are read and the message type is not checked; a fresh request is
            // returned for any message.
            return new UnmanagedWorkstationsRequest();
        }

        public StatisticsRequest GetStatisticsRequest()
        {
            // The request is built even when the type is not MT_STATISTICS, in which case it keeps
            // StatisticsRequest's default times.
            StatisticsRequest request = new StatisticsRequest();

            if (_typeOfMessage == MessageTypes.MT_STATISTICS)
            {
                // Selecting /text() returns the element's text node, so an empty element yields
                // null. The extra check against "" skips blank text as well.
                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value != "")
                {
                    try
                    {
                        // With en-US and AssumeUniversal, a time without a zone is taken as UTC,
                        // and the result is converted to the server's local time.
                        request.StartTime = DateTime.Parse(startTimeNode.Value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        // An unparseable time falls back to the current local time rather than
                        // leaving the default.
                        request.StartTime = DateTime.Now;
                        _logger.Warn("invalid StartTime date. set to Now");
                    }

                }
                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value != "")
                {
                    try
                    {
                        request.EndTime = DateTime.Parse(endTimeNode.Value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        request.EndTime = DateTime.Now;
                        _logger.Warn("invalid EndTime date. set to Now");
                    }
                }
            }
            return request;
        }

        public UsersListRequest GetUsersListRequest()
        {
            return new UsersListRequest();
        }

        public UserUsageRequest GetUserUsageRequest()
        {
            UserUsageRequest request = new UserUsageRequest();

            // For usage messages, username is optional; the times follow the same UTC-assuming
            // parse and Now fallback as GetStatisticsRequest.
            if (_typeOfMessage == MessageTypes.MT_USAGE)
            {
                XmlNode userNameNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='username']/text()");
                if (userNameNode != null)
                {
                    request.UserName = userNameNode.Value;
                }

                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value != "")
                {
                    try
                    {
                        request.StartTime = DateTime.Parse(startTimeNode.Value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        request.StartTime = DateTime.Now;
                        _logger.Warn("invalid StartTime date. set to Now");
                    }

                }
                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value != "")
                {
                    try
                    {
                        request.EndTime = DateTime.Parse(endTimeNode.Value, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.AssumeUniversal);
                    }
                    catch
                    {
                        request.EndTime = DateTime.Now;
                        _logger.Warn("invalid EndTime date. set to Now");
                    }
                }
            }
            return request;
        }

        public ActiveUsersListRequest GetActiveUsersListRequest()
        {
            ActiveUsersListRequest request = new ActiveUsersListRequest();

            if (_typeOfMessage == MessageTypes.MT_ACTIVE_USERS)
            {
                XmlNode startTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='start_time']/text()");
                if (startTimeNode != null && startTimeNode.Value != "")
                {
                    try
                    {
                        // Unlike the other request getters, this parse uses the server's current
                        // culture and no time-zone style. Day/month order and zone handling
                        // therefore depend on the host settings.
                        request.StartTime = DateTime.Parse(startTimeNode.Value);
                    }
                    catch
                    {
                        request.StartTime = DateTime.Now;
                        _logger.Warn("invalid StartTime date. set to Now");
                    }
                }
                XmlNode endTimeNode = _xmlDoc.SelectSingleNode("/ULM/PARAMETERS/PARAM[@name='end_time']/text()");
                if (endTimeNode != null && endTimeNode.Value != "")
                {
                    try
                    {
                        request.EndTime = DateTime.Parse(endTimeNode.Value);
                    }
                    catch
                    {
                        request.EndTime = DateTime.Now;
                        _logger.Warn("invalid EndTime date. set to Now");
                    }
                }
            }
            return request;
        }

        public ClosedProcess GetClosedProcess()
        {
            ClosedProcess outClosedProcess = null;
            // Only check-in messages carry closing details. All four PARAMs are optional, with
            // defaults of empty paths, Normal reason and DateTime.MinValue.
            if (_typeOfMessage == MessageTypes.MT_CHECKIN)
            {
                XmlNodeList messageNodeList = _xmlDoc.GetElementsByTagName("MESSAGE");
                string executablePath = "";
                XmlNode executablePathNode = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='executablepath']");
                if (executablePathNode != null)
                {
                    executablePath = executablePathNode.InnerText;
                }
                string docPath = "";
                XmlNode docPathNode = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='docpath']");
                if (docPathNode != null)
                {
                    docPath = docPathNode.InnerText;
                }                
                ShutdownReasons reason = ShutdownReasons.Normal;
                XmlNode reasonNode = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='reason']");
                if (reasonNode != null)
                {
                    // The reason name is matched ignoring case. An unknown name makes Enum.Parse
                    // throw to the caller instead of falling back to Normal.
                    reason = (ShutdownReasons)Enum.Parse(typeof(ShutdownReasons), reasonNode.InnerText, true);
                }                
                DateTime closingTime = DateTime.MinValue;
                XmlNode closingTimeNode = messageNodeList[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='closingtime']");
                if (closingTimeNode != null)
                {
                    // The closing time is parsed with the current culture and has no try/catch, so
                    // bad text throws to the caller rather than being logged.
                    closingTime = Tools.Num2Date(Convert.ToDouble(closingTimeNode.InnerText));
                }
                outClosedProcess = new ClosedProcess(executablePath, docPath, closingTime, reason);

                
            }
            return outClosedProcess;
        }
    }
}
