/*
 * A start and end time kept as plain strings; Order fixes their serialized sequence, with the
 * start first.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts.Router
{
    [DataContract]
    public class LimitPeriod
    {
        [DataMember(Order = 0)]
        public string StartTime { get; set; }
        [DataMember(Order = 1)]
        public string EndTime { get; set; }
    }
}
