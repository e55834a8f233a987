using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// The monitoring view of the router groups asked for.
    /// </summary>
    public class RouterMonitoringResponse : BaseResponse
    {
        public List<RouterGroupMonitoring> RouterGroupMonitors { get; set; }
    }
}
