/*
 * Parses one debug_log node. Its header child gives the log reader type and vendor, and each data
 * child becomes a LogDataPart, parsed with the caller's formats in document order.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using BravaTia.Shared.Public;
using BravaTia.Server.Utils;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LogPart
    {
        #region log4net

        static readonly log4net.ILog _logger =
           log4net.LogManager.GetLogger(typeof(LogPart));
        #endregion

        #region Properties
        public BravaTia.Shared.Public.Enums.LogReaderType LogType { get; set; }
        public string Vendor { get; set; }
        public List<LogDataPart> DataParts { get; set; }
        #endregion

        public void Analyzer(XmlNode logNode, string[] formats)
        {
            //header
            XmlNode headerNode = logNode.SelectSingleNode("header");
            if (headerNode != null)
            {
                if (headerNode.Attributes["log_type"] != null)
                {
                    BravaTia.Shared.Public.Enums.LogReaderType logType;
                    // Case-insensitive, and Enum.TryParse also accepts numeric text.
                    if (Enum.TryParse(headerNode.Attributes["log_type"].Value, true, out logType))
                    {
                        LogType = logType;
                    }
                    else
                    {
                        // On failure LogType keeps its previous value, and the logged logType is
                        // the enum's default.
                        _logger.ErrorFormatEx($"Can't parse log reader type: {headerNode.Attributes["log_type"]?.Value}. Returned value is: {logType}", null);
                    }
                }
                if (headerNode.Attributes["vendor"] != null)
                {
                    Vendor = headerNode.Attributes["vendor"].Value;
                }
            }

            //data
            XmlNodeList dataNodes = logNode.SelectNodes("data");
            if (dataNodes != null && dataNodes.Count > 0)
            {
                // DataParts stays null, not empty, when there are no data children.
                DataParts = new List<LogDataPart>();
                foreach (XmlNode dataNode in dataNodes)
                {
                    LogDataPart dataPart = new LogDataPart();
                    dataPart.Analyze(dataNode, formats);
                    DataParts.Add(dataPart);
                }
            }
        }
    }
}
