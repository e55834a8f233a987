/*
 * Stores a LicLevel value for one license and the month that starts at StartDate.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class StatisticsMonth
    {
        public virtual int? ID { get; set; }
        public virtual DateTime StartDate { get; set; }
        public virtual int LicLevel { get; set; }
        public virtual License ParentLicense { get; set; }
    }
}
