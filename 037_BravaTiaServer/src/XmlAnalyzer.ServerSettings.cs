/*
 * Reads individual settings and status requests out of the XML already parsed by the
 * UIRequestHeader constructor. Each method selects one node or attribute from the shared _xmlDoc
 * and turns it into a typed value. Several methods act only when _typeOfMessage matches a specific
 * message type and otherwise return a default. Absent nodes mostly produce defaults. Depending on
 * the method, a malformed value is either logged and defaulted or thrown to the caller.
 */
namespace BravaTia.Server
{
    using System;
    using System.Xml;
    using System.Globalization;
    using System.Linq;
    using BravaTia.Server.Enums;
    using BravaTia.Server.VO;
    using BravaTia.Shared;
    using BravaTia.Shared.Enums;
    using log4net;
    using BravaTia.Shared.VO;
    public partial class XmlAnalyzer : UIRequestHeader, IAnalyzer
    {
        /// <summary>
        /// This is a separate logger named for XmlAnalyzer, since the base class's _logger is
        /// private and not visible here.
        /// </summary>
        private static ILog _logger = LogManager.GetLogger(typeof(XmlAnalyzer));
        /// <summary>
        /// Get cleanup process unique request
        /// </summary>
        /// <returns></returns>
        internal CleanupDataRequest GetProcessCheckCleanupProcessUniqueRequest()
        {
            // The leading // matches a ULM element at any depth, and a missing PROCESS node gives
            // null instead of an empty request.
            XmlNode processNode = this._xmlDoc.SelectSingleNode("//ULM/PROCESS");
            if (processNode == null)
            {
                return null;
            }
            // Extract the process data
            var cleanupRequest = new CleanupDataRequest();
            var processName = processNode.Attributes["name"];
            if (processName != null)
            {
                cleanupRequest.ProcessName = processName.Value;
            }
            var processType = processNode.Attributes["type"];
            if (processType != null)
            {
                // The parse ignores case, and a type value not in CleanupType throws
                // ArgumentException, which is not caught here.
                cleanupRequest.ProcessType = (CleanupType)System.Enum.Parse(typeof(CleanupType), processType.Value, true);
            }
            return cleanupRequest;
        }
        /// <summary>
        /// Get the license server info for ArcGIS
        /// </summary>
        /// <returns></returns>
        internal string GetArcgisServerInfo()
        {
            string ServerInfo = "";
            XmlNode xmlNode = this._xmlDoc.SelectSingleNode("//ULM/MESSAGE/LICENSE_MANAGER_INFO");
            if (xmlNode != null)
            {
                try
                {
                    // A missing server_info attribute throws NullReferenceException inside the
                    // try, so it is logged and the method returns an empty string.
                    ServerInfo = xmlNode.Attributes["server_info"].Value;
                }
                catch (System.Exception ex)
                {
                    _logger.Error("Failed to parse GetArcgisServerInfo message", ex);
                }
            }
            return ServerInfo;
        }
        /// <summary>
        /// Get the ArcGIS server usage count
        /// </summary>
        /// <returns></returns>
        internal int GetArcGisServerLevelUsageRequest()
        {
            int numOfUses = 0;
            XmlNode xmlNode = this._xmlDoc.SelectSingleNode("//ULM/MESSAGE/LICENSE_MANAGER_INFO");
            if (xmlNode != null)
            {
                try
                {
                    // Reads the same server_info attribute as GetArcgisServerInfo, but as an
                    // integer: "12" gives 12, while a non-numeric or missing value is logged and
                    // gives 0.
                    numOfUses = int.Parse(xmlNode.Attributes["server_info"].Value);
                }
                catch (System.Exception ex)
                {
                    _logger.Error("Failed to parse GetArcGisServerLevelUsageRequest message", ex);
                }
            }
            return numOfUses;
        }

        /// <summary>
        ///  Populates OptionFileDetails for a UI Request
        /// </summary>
        /// <returns>Populated OptionFileDetails</returns>
        internal OptionFileDetails GetUpdateOptFileDetails()
        {
            OptionFileDetails ui_data = new OptionFileDetails();
            // Other message types get an OptionFileDetails with no fields set.
            if (this._typeOfMessage == MessageTypes.MSG_GET_LICENSE_QUOTA_FOR_FILE)
            {
                string OptFileId = this._xmlDoc.SelectSingleNode("//ULM/OPTFILE/@OptFileId")?.Value;
                string EnableAutoUpdate = this._xmlDoc.SelectSingleNode("//ULM/OPTFILE/@enableAutoUpdate")?.Value;
                string updateTime = this._xmlDoc.SelectSingleNode("//ULM/OPTFILE/@updateTime")?.Value;
                var overrideOnLicenseServerStr = this._xmlDoc.SelectSingleNode("//ULM/OPTFILE/@override_on_license_server")?.Value;
                if (OptFileId != null)
                    ui_data.OptFileID = Convert.ToInt32(OptFileId);
                if (EnableAutoUpdate != null)
                    ui_data.EnableAutoUpdate = Convert.ToChar(EnableAutoUpdate);
                if (updateTime != null)
                    ui_data.UpdateTime = updateTime;
                if (!String.IsNullOrWhiteSpace(overrideOnLicenseServerStr))
                    ui_data.OverrideOnLicenseServer = overrideOnLicenseServerStr.Trim() == "1";
            }
            return ui_data;
        }

        internal string GetEnableGuestAccount()
        {
            string enabled = "";
            if (this._typeOfMessage == BravaTia.Shared.Enums.MessageTypes.MSG_ENABLE_GUEST_LOGIN_BY_LICENSE)
            {
                XmlNode node = this._xmlDoc.SelectSingleNode("/ULM/ENABLE_GUEST_ACCOUNT");
                if (node != null)
                {
                    // InnerXml returns any child markup as text, not only the element's text
                    // content.
                    enabled = node.InnerXml.Trim();
                }
            }
            return enabled;
        }

        internal DefaultTimeZoneSettings GetDefaultTimeZoneSetting()
        {
            DefaultTimeZoneSettings s = new DefaultTimeZoneSettings();
            XmlNode node = this._xmlDoc.SelectSingleNode("/ULM/TIMEZONE");
            if (node != null)
            {
                // Only "true" or "false" in any case will parse, so "1" throws FormatException,
                // and a missing use_default attribute throws NullReferenceException.
                s.UseDefaultTimeZoneSetting = bool.Parse(node.Attributes["use_default"].Value);
                s.DefaultTimeZoneSetting = node.InnerXml.Trim();
            }
            return s;
        }

        /// <summary>
        /// Get port data completion status from the agent
        /// </summary>
        /// <returns></returns>
        internal PortDataCompletionStatus GetPortDataCompletionStatus()
        {
            // Stays Unknown for other message types or when no STATUS node is present.
            PortDataCompletionStatus status = PortDataCompletionStatus.Unknown;

            if (this._typeOfMessage == MessageTypes.MSG_REQUEST_STATUS_CLIENT_GET_PORT_DATA_COMPLETION)
            {
                XmlNode node = this._xmlDoc.SelectSingleNode("/ULM/STATUS");

                if (node != null)
                {
                    // Convert.ToBoolean on a string accepts only true or false in any case. Other
                    // text such as "1" throws FormatException, and a missing status attribute
                    // throws NullReferenceException.
                    if (Convert.ToBoolean((node.Attributes["status"].Value))) // true
                    {
                        status = PortDataCompletionStatus.Busy;
                    }
                    else // false
                    {
                        status = PortDataCompletionStatus.Free;
                    }
                }
            }
            return status;
        }

        internal int GetAgentDelay()
        {
            int agentdelay = 0;
            XmlNode node = this._xmlDoc.SelectSingleNode("//ULM/SENDER");
            if (node != null)
            {
                XmlAttribute sendTimeUTC = node.Attributes["agentutc"];
                if (sendTimeUTC != null)
                {

                    // The "o" round-trip format with RoundtripKind keeps a trailing Z as UTC, and
                    // text in any other shape throws FormatException, which is not caught.
                    DateTime sendTime = DateTime.ParseExact(sendTimeUTC.Value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    // Gives the whole seconds since the agent sent the message, truncated by the
                    // cast: 90.7 elapsed seconds gives 90, and an agent clock ahead of the server
                    // gives a negative delay.
                    agentdelay = (int)DateTime.UtcNow.Subtract(sendTime).TotalSeconds;
                }
            }
            return agentdelay;
        }

        /// <summary>
        /// Get message's UTC time
        /// </summary>
        /// <returns></returns>
        internal DateTime GetAgentMessageSendTimeUTC()
        {
            // Only these message types carry a usable send time. Any other type throws instead of
            // returning a default.
            if (this._typeOfMessage != MessageTypes.MSG_REPORT_BORROW_TOKENS_USAGE && this._typeOfMessage != MessageTypes.MSG_RESPONSE_LICENSE_CHECK_EX && this._typeOfMessage != MessageTypes.MSG_REQUEST_STATUS
                // the types whose handlers read it (AgentAliveRequestHandler, ProcessCycleInfoRequestHandler)
                && this._typeOfMessage != MessageTypes.AgentAlive && this._typeOfMessage != MessageTypes.ProcessCycleInfo && this._typeOfMessage != MessageTypes.AsyncProcessCycleInfo)
            {
                throw new ArgumentOutOfRangeException(string.Format("Unsupported message type: {0}", this._typeOfMessage));
            }
            // Callers get MinValue when SENDER or its agentutc attribute is absent, which tells a
            // missing time apart from a parsed one.
            DateTime messageUTCSendTime = DateTime.MinValue;
            XmlNode node = this._xmlDoc.SelectSingleNode("//ULM/SENDER");
            if (node != null)
            {
                XmlAttribute attr = node.Attributes["agentutc"];
                if (attr != null)
                {
                    messageUTCSendTime = DateTime.ParseExact(attr.Value, "o", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
            }
            return messageUTCSendTime;
        }
    }
}
