using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    /// <summary>
    /// Asks for the monitoring view of routers; each filter applies only when set, and disabled
    /// routers are left out unless ShowDisabled.
    /// </summary>
    [DataContract]
    public class RouterMonitoringRequest : BaseRequest
    {
        [DataMember]
        public List<int> GroupIDs { get; set; }

        [DataMember]
        public List<int> RouterIDs { get; set; }

        [DataMember]
        public bool ShowDisabled { get; set; }

        [DataMember]
        public string Hostname { get; set; }

        [DataMember]
        public string IP { get; set; }

        [DataMember]
        public string Version { get; set; }
    }
}
