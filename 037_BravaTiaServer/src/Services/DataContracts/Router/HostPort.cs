/*
 * One target endpoint of a route, a host and a port, serialized as a data contract.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    [DataContract]
    public class HostPort
    {
        [DataMember]
        public string Host { get; set; }
        [DataMember]
        public int Port { get; set; }
    }
}
