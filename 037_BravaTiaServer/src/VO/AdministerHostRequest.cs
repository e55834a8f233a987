/*
 * Names a host by ID and the broker command to run on it.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO
{
    public class AdministerHostRequest
    {
        public int HostID { get; set; }
        public BrokerCommands Action { get; set; }
    }
}
