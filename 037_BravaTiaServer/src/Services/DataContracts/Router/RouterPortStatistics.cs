using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// What a router reports for one listener port (and protocol) over its last statistics
    /// interval: routings and denials, the port's state and its last error.
    /// </summary>
    public class RouterPortStatistics
    {
        public int PortReported { get; set; }
        public RouterListenerPortProtocol PortProtocolReported { get; set; }
        public DateTime TimestampUTC { get; set; }
        public int RouteInInterval { get; set; }
        public int DenialsInInterval { get; set; }
        public RouterListenerPortStatus PortStatus { get; set; }
        public string ErrorMsg { get; set; }

        public RouterPortStatistics()
        {
        }

        /// <summary>
        /// The stored statistics of a port, for display.
        /// </summary>
        public RouterPortStatistics(DAL.Domain.Router.RouterPortStatistics statistic)
        {
            PortReported = statistic.ReportingPort;
            PortProtocolReported = statistic.ReportingPortProtocol;
            TimestampUTC = statistic.TimestampUtc;
            RouteInInterval = statistic.RoutingInInterval;
            DenialsInInterval = statistic.DenialsInInterval;
            PortStatus = statistic.PortStatus;
            ErrorMsg = statistic.ErrorMsg;
        }
    }
}
