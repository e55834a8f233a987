/*
 * Stores a LicLevel value for one license and the hour that starts at StartTimeUTC, with a
 * nullable dirty flag.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class StatisticsHour
    {
        public virtual int? ID { get; set; }
        public virtual DateTime StartTimeUTC { get; set; }
        public virtual int LicLevel { get; set; }
        public virtual char? IsDirty { get; set; }
        public virtual License ParentLicense { get; set; }
    }
}
