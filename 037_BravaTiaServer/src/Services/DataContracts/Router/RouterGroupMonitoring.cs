/*
 * Monitoring view of one router group: its id, name and description, a status, and the monitoring
 * details of each router in it.
 */
using BravaTia.Shared.Public.Enums;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
   [DataContract]
   public class RouterGroupMonitoring
   {
      [DataMember]
      public int RouterGroupID { get; set; }
      [DataMember]
      public string RouterGroupName { get; set; }
      [DataMember]
      public string RouterDescription { get; set; }
      [DataMember]
      public IList<RouterMonitoringDetails> RoutersMonitoringDetails { get; set; }
      [DataMember]
      public RouterStatus Status { get; set; }
   }
}
