/*
 * Collects log data sent by a license server: Init copies the sender host, port, message time and
 * zero-sessions indication from a composite log message, then flattens every log part's data
 * chunks into a single LogData list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.Offline
{
    public class LogsOnlyData
    {
        public ZeroSessionsIndicationEnum ZeroSessionsIndication;

        public DateTime RequestTimeServerLocal { get; set; }

        public string Host { get; set; }

        public string Port { get; set; }

        public List<LogData> LogsData { get; set; }

        /// <summary>
        /// Initializes the data from a composite log message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="hostId"></param>
        internal void Init(CompositeLogLicenseDataReaderMessage message, int hostId)
        {
            Host = message.SendingHost;
            Port = message.SendingPort;
            RequestTimeServerLocal = message.LmServerMessageLocalTime;
            ZeroSessionsIndication = (ZeroSessionsIndicationEnum)message.LogFiles.ZeroSessionIndication;

            LogsData = new List<LogData>();
            foreach (var log in message.LogFiles.LogsParts)
            {
                // Each chunk keeps its own local server date and data, takes vendor and log type
                // from its parent log part, and gets the hostId passed to Init.
                LogsData.AddRange(log.DataParts.Select(dp => new LogData(dp.ServerDateLocal, dp.Data, log.Vendor, hostId, log.LogType)));
            }
        }
    }
}
