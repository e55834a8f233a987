using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// A router's periodic statistics, one entry per listener port.
    /// </summary>
    public class RouterStatisticsMessage : BaseRouterMessage
    {
        public List<RouterPortStatistics> PortsStatistics { get; set; }
    }
}
