/*
 * Per-hour statistics row keyed by its UTC start hour, holding the user count, potential and
 * actual days, and utilization.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class GeneralStatisticsPerHour
    {

        public virtual int ID { get; set; }
        public virtual DateTime StartHourUTC { get; set; }
        public virtual int UsersCount { get; set; }
        public virtual double PotentialDays { get; set; }
        public virtual double ActualDays { get; set; }
        public virtual double Utilization { get; set; }

    }
}
