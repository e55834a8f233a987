using System;
using System.Runtime.Serialization;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One point of a step series: the level (number of licenses) in force from DateUTC on.
    /// DateUTC is not serialized; clients get Date, the same moment formatted for them.
    /// </summary>
    [DataContract]
    public class DateLevel
    {
        [IgnoreDataMember]
        public DateTime DateUTC { get; set; }

        [DataMember(Order = 0)]
        public SlimDateTime Date { get; set; }

        [DataMember(Order = 1)]
        public int Level { get; set; }

        public DateLevel Clone()
        {
            return (DateLevel)this.MemberwiseClone();
        }

        public override string ToString()
        {
            return $"{this.DateUTC:u}: {this.Level}";
        }
    }
}
