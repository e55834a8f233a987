/*
 * Reads a log reader message. The header stage takes the port and server from ULM/server_info and,
 * for older brokers, the server time. The details stage takes the read interval, log type and
 * vendor from the same element and splits ULM/info into lines with ReadData. Unlike the port
 * status and option file messages, it never sets _serverUTCtime.
 */
using System;
using System.Xml;
using log4net;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogReaderMessage : BaseBrokerPortMessage
    {
        #region log4net

        static readonly ILog _logger =
           LogManager.GetLogger(typeof(LogReaderMessage));
        #endregion

        #region Properties
        public string[] Data { get; set; }
        public int ReadInterval { get; set; }
        public BravaTia.Shared.Public.Enums.LogReaderType LogType { get; set; }
        public string Vendor { get; set; }
        #endregion

        private void FillLogReaderProperties(XmlDocument xmlDoc)
        {
            XmlNode serverInfoNode = xmlDoc.SelectSingleNode("//ULM/server_info");

            if (serverInfoNode != null)
            {
                //<ULM><MESSAGE ...><server_info ... read_interval="10" log_type="checkout" ...>
                if (serverInfoNode.Attributes["read_interval"] != null)
                {
                    // Current-culture conversion that throws FormatException on non-numeric text.
                    ReadInterval = Convert.ToInt32(serverInfoNode.Attributes["read_interval"].Value);
                }
                if (serverInfoNode.Attributes["log_type"] != null)
                {
                    BravaTia.Shared.Public.Enums.LogReaderType logType;
                    // Case-sensitive here, unlike the ignoreCase parse in LogPart.
                    if (Enum.TryParse(serverInfoNode.Attributes["log_type"].Value, out logType))
                    {
                        LogType = logType;
                    }
                    else
                    {
                        // On failure LogType keeps its default value.
                        _logger.Error(string.Format($"could not parse log reader type"));
                    }
                }
                if (serverInfoNode.Attributes["vendor"] != null)
                {
                    Vendor = serverInfoNode.Attributes["vendor"].Value;
                }
            }
            
            // Runs even without server_info. Data is never null and holds at least one empty
            // string.
            Data = ReadData(xmlDoc.SelectSingleNode("//ULM/info")); //<ULM><INFO>            
        }

        protected override void AnalyzeMessageHeader(XmlDocument xmlDoc)
        {
            XmlNode serverInfo = xmlDoc.SelectSingleNode("//ULM/server_info");
            if (serverInfo != null)
            {
                //<ULM><MESSAGE ...><server_info ... port="5056" server="license-server" server_time="1601909949.76062">...
                if (serverInfo.Attributes["port"] != null)
                {
                    SendingPort = serverInfo.Attributes["port"].Value;
                }
                if (serverInfo.Attributes["server"] != null)
                {
                    SendingHost = serverInfo.Attributes["server"].Value;
                }
                // Only for older brokers; newer ones had their time filled from MESSAGE
                // server_local_time by the base stage.
                if(!IsBroker_3_1_0_0_andUp && serverInfo.Attributes["server_time"] != null)
                {
                    //<ULM><MESSAGE ...><server_info ... server_time="1601909949.76062">...
                    string serverDateString = serverInfo.Attributes["server_time"].Value;
                    // Parsed against the shared formats. On failure the error is logged and the
                    // time is left at its prior value.
                    if (DateTime.TryParseExact(serverDateString.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                    {
                        LmServerMessageLocalTime = result;
                    }
                    else
                    {
                        _logger.Error(string.Format("could not parse server time: {0}. Expected format: yyyy-MM-dd_HH:mm:ss", serverDateString));
                    }
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            FillLogReaderProperties(message);
        }
    }
}
