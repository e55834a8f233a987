/*
 * One activity entry reported by a router: time, activity id, log type, user and workstation,
 * destination host and port, and whether it was denied.
 */
using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterActivityLog
    {
        public DateTime TimeStamp { get; set; }
        public string ActivityUID { get; set; }
        public RouterActivityLogType LogType { get; set; }
        public string UserIP { get; set; }
        public string UserName { get; set; }
        public string WorkStation { get; set; }
        public string DestinationHost { get; set; }
        public string DestinationPort { get; set; }
        public bool Deny { get; set; }
        /// <summary>
        /// The text leaves out the time, the activity id and the deny flag.
        /// </summary>
        public override string ToString()
        {
            return $"[LogType:{LogType},UserIP:{UserIP},UserName:{UserName},WorkStation:{WorkStation},DestinationHost:{DestinationHost},DestinationPort:{DestinationPort}]";
        }
    }
}
