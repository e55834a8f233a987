/*
 * Turns a MessageTypes value into a new, empty broker message, and defines message types that fill
 * themselves from broker XML. GetBrokerCommandsMessage and CompositeLogLicenseDataReaderMessage
 * override AnalyzeMessageHeader and AnalyzeMessageDetails. The header step reads server_info
 * attributes into host, port, synonym, time zone and culture fields. The composite message also
 * hands its license_output, logs and port_status nodes to part objects, passing the formats array
 * where the part takes one. LogDataPart parses a log_time attribute against the given formats and
 * splits the node's text into lines.
 */
namespace BravaTia.Server.VO.BrokerMessages
{
    using System.Xml;

    using BravaTia.Server.Logic.Broker;
    using BravaTia.Shared.Enums;

    using log4net;

    using System.Collections.Generic;
    using System.Linq;
    using System;

    public class BrokerMessageFactory
    {
        /// <summary>
        /// Each listed type has its own case, and each case assigns a newly constructed object, so
        /// the method never returns null. LogsUploaderLogReaderMessage maps to the
        /// LogsUploaderLogReader class.
        /// </summary>
        public static BaseBrokerMessage CreateBrokerMessage(MessageTypes brokerMessageType)
        {
            BaseBrokerMessage retVal = null;
            switch (brokerMessageType)
            {
                case MessageTypes.LogReaderMessage:
                    retVal = new LogReaderMessage();
                    break;
                case MessageTypes.ExternalCommandMessage:
                    retVal = new ExternalCommandMessage();
                    break;
                case MessageTypes.OptionFileReaderMessage:
                    retVal = new OptionFileReaderMessage();
                    break;
                case MessageTypes.PortStatusMessage:
                    retVal = new PortStatusMessage();
                    break;
                case MessageTypes.BrokerCommandResultMessage:
                    retVal = new BrokerCommandResultMessage();
                    break;
                case MessageTypes.LicenseFilesUpdateMessage:
                    retVal = new LicenseFilesUpdateMessage();
                    break;
                case MessageTypes.BrokerKeepAliveMessage:
                    retVal = new BrokerKeepAliveMessage();
                    break;
                case MessageTypes.BrokerConfigurationMessage:
                    retVal = new BrokerConfigurationMessage();
                    break;
                case MessageTypes.LogsUploaderLogReaderMessage:
                    retVal = new LogsUploaderLogReader();
                    break;
                case MessageTypes.CompositeLogLicenseDataReaderMessage:
                    retVal = new CompositeLogLicenseDataReaderMessage();
                    break;
                case MessageTypes.GetBrokerCommandsMessage:
                    retVal = new GetBrokerCommandsMessage();
                    break;
                // Any MessageTypes value without a case, including one added to the enum later, is
                // logged and raises AnalyzeBrokerMessageException instead of producing a null
                // result.
                default:
                    _logger.Error("Unknown broker message type in factory : " + brokerMessageType);
                    throw new AnalyzeBrokerMessageException("Unknown broker message type. Broker message factory error");
            }
            return retVal;
        }

        /// <summary>
        /// This static field is declared below the method but is initialized before
        /// CreateBrokerMessage first runs, so the default branch can always log.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BrokerMessageFactory));
    }

    /// <summary>
    /// A message made of header data only: AnalyzeMessageDetails does nothing, and the header
    /// supplies the sending host, host synonyms and time zone.
    /// </summary>
    public class GetBrokerCommandsMessage : BaseBrokerMessage
    {
        public List<string> HostSynonyms
        {
            get;
            set;
        }

        public string Timezone
        {
            get;
            set;
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
        }

        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            // The header is never read for a port, so SendingPort is always "0" for this message,
            // whether or not server_info exists.
            SendingPort = "0";
            // The // steps match server_info at any depth below a ULM element, while the composite
            // message looks under MESSAGE. A missing node leaves host, synonyms and time zone at
            // their previous values.
            XmlNode serverInfo = message.SelectSingleNode("//ULM//server_info");
            if (serverInfo != null)
            {
                if (serverInfo.Attributes["server"] != null)
                {
                    SendingHost = serverInfo.Attributes["server"].Value;
                }

                if (serverInfo.Attributes["host_synonyms"] != null)
                {
                    string hostSynonyms = serverInfo.Attributes["host_synonyms"].Value;
                    // Splits on commas and trims each piece without dropping empty ones: " hostA,
                    // hostB,,hostC " gives hostA, hostB, an empty string and hostC.
                    this.HostSynonyms = hostSynonyms.Split(',').Select(x => x.Trim()).ToList();
                }

                if (serverInfo.Attributes["timezone"] != null)
                {
                    this.Timezone = serverInfo.Attributes["timezone"]?.Value?.Trim();
                }
            }
        }
    }

    /// <summary>
    /// A port-bound message holding license output, log data and port status. Its header comes from
    /// //ULM//MESSAGE//server_info and its body from nodes under MESSAGE.
    /// </summary>
    public class CompositeLogLicenseDataReaderMessage : BaseBrokerPortMessage
    {
        /// <summary>
        /// Stays null unless a license_output node is found. LogFiles and PortStatus are created
        /// with the object, so they are never null unless reassigned.
        /// </summary>
        public LicenseOutputPart LicenseOutput;
        public LogFilesPart LogFiles = new LogFilesPart();
        public List<string> HostSynonyms
        {
            get;
            set;
        }

        public PortStatusPart PortStatus { get; set; } = new PortStatusPart();

        public string LMType
        {
            get;
            set;
        }

        public string Timezone
        {
            get;
            set;
        }

        public bool HasLicenseFile
        {
            get;
            set;
        }

        public System.Globalization.CultureInfo CultureInfo
        {
            get;
            set;
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            var licenseOutputNode = message.SelectSingleNode("//ULM//MESSAGE//license_output");
            if (licenseOutputNode != null)
            {
                LicenseOutput = new LicenseOutputPart();
                LicenseOutput.Analyze(licenseOutputNode, formats);
            }

            var logsDataNode = message.SelectSingleNode("//ULM//MESSAGE//logs");
            // LogFiles and PortStatus are analyzed even when SelectSingleNode found nothing, so in
            // that case their Analyze methods receive null.
            LogFiles.Analyze(logsDataNode, formats);

            var portstatusNode = message.SelectSingleNode("//ULM//MESSAGE//port_status");
            PortStatus.Analyze(portstatusNode);
        }

        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            var serverInfo = message.SelectSingleNode("//ULM//MESSAGE//server_info");
            if (serverInfo != null)
            {
                if (serverInfo.Attributes["port"] != null)
                {
                    // When port or server is absent, SendingPort or SendingHost keeps whatever
                    // value it held before.
                    SendingPort = serverInfo.Attributes["port"].Value;
                }
                if (serverInfo.Attributes["server"] != null)
                {
                    SendingHost = serverInfo.Attributes["server"].Value;
                }
                if (serverInfo.Attributes["host_synonyms"] != null)
                {
                    string hostSynonyms = serverInfo.Attributes["host_synonyms"].Value;
                    this.HostSynonyms = hostSynonyms.Split(',').Select(x => x.Trim()).ToList();
                }
                if (serverInfo.Attributes["timezone"] != null)
                {
                    this.Timezone = serverInfo.Attributes["timezone"]?.Value?.Trim();
                }
                if (serverInfo.Attributes["lm"] != null)
                {
                    this.LMType = serverInfo.Attributes["lm"]?.Value?.Trim();
                }

                if (serverInfo.Attributes["read_lic_file"] != null)
                {
                    var readLicFileValue = serverInfo.Attributes["read_lic_file"]?.Value?.Trim();
                    // bool.Parse accepts only true or false, in any letter case. Text such as "1",
                    // "yes" or an empty value throws FormatException, and nothing here catches it.
                    this.HasLicenseFile = readLicFileValue != null && bool.Parse(readLicFileValue);
                }
                // Both stay null when their attributes are absent. A missing language makes
                // AnalyzeCultureInfo return null even if a country is present.
                string country = null;
                string language = null;
                if (serverInfo.Attributes["java_country"] != null)
                {
                    country = serverInfo.Attributes["java_country"]?.Value?.Trim();
                }
                if (serverInfo.Attributes["java_language"] != null)
                {
                    language = serverInfo.Attributes["java_language"]?.Value?.Trim();
                }

                CultureInfo = AnalyzeCultureInfo(country, language);
            }
        }

        /// <summary>
        /// Builds a culture name from the language and adds -country when a country is given: "en"
        /// with "US" gives "en-US", and "de" alone gives "de". With no language it logs a warning
        /// and returns null. Any exception from the CultureInfo constructor, such as for an unknown
        /// name, is logged and also yields null.
        /// </summary>
        private System.Globalization.CultureInfo AnalyzeCultureInfo(string country, string language)
        {
            System.Globalization.CultureInfo cultureInfo = null;
            try
            {
                if (!global::SeltaNo.Shared.Extensions.IsNullOrWhiteSpace(language))
                {
                    cultureInfo = new System.Globalization.CultureInfo(language + (global::SeltaNo.Shared.Extensions.IsNullOrWhiteSpace(country) ? "" : "-" + country));
                    bce.InfoFormat("CultureInfo for composite message. Name: {0}, Display name: {1}, English name: {2}", cultureInfo.Name, cultureInfo.DisplayName, cultureInfo.EnglishName);
                }
                else
                {
                    bce.Warn("Can't find language info in composite message. Culture info will be nulled");
                }
            }
            catch (Exception e)
            {
                bce.Error("Error creating culture info for composite message country:" + country + ", language: " + language, e);
            }
            return cultureInfo;
        }
    }

    /// <summary>
    /// Holds one timestamped block of log text: the server's local time and its lines.
    /// </summary>
    public class LogDataPart
    {

        /// <summary>
        /// dataNode must not be null, since its Attributes are read before anything else. If
        /// log_time is missing or matches none of the formats, neither ServerDateLocal nor Data is
        /// set, so a new instance keeps DateTime.MinValue and a null Data.
        /// </summary>
        internal void Analyze(XmlNode dataNode, string[] formats)
        {
            DateTime serverDate;
            if (dataNode.Attributes["log_time"] != null)
            {
                if (DateTime.TryParseExact(dataNode.Attributes["log_time"].Value.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out serverDate))
                {
                    // SpecifyKind relabels the parsed value as Unspecified without moving its
                    // ticks, so the time stays as written and is treated as neither UTC nor this
                    // machine's local time.
                    ServerDateLocal = DateTime.SpecifyKind(serverDate, DateTimeKind.Unspecified);
                    Data = ReadData(dataNode);
                }
            }
        }

        /// <summary>
        /// Returns the node's text as lines. No node or empty text gives a one-element array
        /// holding an empty string, never an empty array.
        /// </summary>
        private string[] ReadData(XmlNode dataNode)
        {
            string data = "";
            string[] retVal = { "" };
            if (dataNode != null)
            {
                data = dataNode.InnerText;
            }
            if (data.Length > 0)
            {
                // "\r\n" is listed before "\n" so that a Windows line end counts as one separator
                // and leaves no stray \r. Empty entries are kept, so "a\r\nb\n" gives a, b and an
                // empty last line.
                retVal = data.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
            return retVal;
        }

        public DateTime ServerDateLocal
        {
            get;
            set;
        }

        public string[] Data
        {
            get;
            set;
        }
    }
}
