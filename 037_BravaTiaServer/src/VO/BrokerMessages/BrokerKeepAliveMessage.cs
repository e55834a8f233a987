/*
 * Reads a broker keep-alive. The header stage takes the machine name and IP from ULM/details. For
 * messages without server_local_time, it also takes the time zone and local time from lmTimeZone
 * and lmLocalTime. The details stage copies the version, installation path and broker XML strings.
 * Each attribute is optional, and a missing one leaves its property unchanged, but the details
 * element itself must be present.
 */
using System;
using System.Xml;
using log4net;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class BrokerKeepAliveMessage : BaseBrokerMessage
    {
        #region log4net

        static readonly ILog _logger =
           LogManager.GetLogger(typeof(LogReaderMessage));
        #endregion

        #region Properties

        public string IP { get; set; }
        public string BrokerVersion { get; set; }
        public string BrokerInstallationPath { get; set; }
        public string BrokerXml { get; set; }
        public string JavaVersion { get; set; }
        public string LmTimeZone { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            if (message != null)
            {
                //<ULM>...<MESSAGE ... server_local_time="...." offline="false" msg_id="0">...<DETAILS machineName = "..." ...></DETAILS>
                XmlNode details = message.SelectSingleNode("//ULM/details");
                // The port is fixed at "0" for keep-alives.
                SendingPort = "0";
                if (details.Attributes["machineName"] != null)
                {
                    // Lowercased, unlike the host in the port message types.
                    SendingHost = details.Attributes["machineName"].Value.ToLower();
                }
                if (details.Attributes["ip"] != null)
                {
                    IP = details.Attributes["ip"].Value;
                }
                // Newer brokers already gave the time in MESSAGE through the base stage, so only
                // older ones read it here.
                if (!IsBroker_3_1_0_0_andUp)
                {
                    if (details.Attributes["lmTimeZone"] != null)
                    {
                        LmTimeZone = details.Attributes["lmTimeZone"].Value;
                    }
                    if (details.Attributes["lmLocalTime"] != null)
                    {
                        string serverDateString = details.Attributes["lmLocalTime"].Value;
                        if (DateTime.TryParseExact(serverDateString.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                        {
                            // Parsed against the shared formats, then marked Unspecified as the
                            // server's own clock reading.
                            LmServerMessageLocalTime = result;
                            LmServerMessageLocalTime = DateTime.SpecifyKind(LmServerMessageLocalTime, DateTimeKind.Unspecified);
                        }
                        else
                        {
                            // On failure the time keeps its previous value, which is
                            // default(DateTime) because the base stage found no server_local_time.
                            _logger.Error("could not parse server time: " + serverDateString);
                        }
                    }
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/details");
                // Each attribute is copied verbatim when present.
                if (details.Attributes["javaVersion"] != null)
                {
                    JavaVersion = details.Attributes["javaVersion"].Value;
                }
                if (details.Attributes["brokerVersion"] != null)
                {
                    BrokerVersion = details.Attributes["brokerVersion"].Value;
                }
                if (details.Attributes["brokerXml"] != null)
                {
                    // Stored as a raw string here, not loaded as a document as in
                    // BrokerConfigurationMessage.
                    BrokerXml = details.Attributes["brokerXml"].Value;
                }
                if (details.Attributes["brokerInstallationPath"] != null)
                {
                    BrokerInstallationPath = details.Attributes["brokerInstallationPath"].Value;
                }
            }
        }
    }
}
