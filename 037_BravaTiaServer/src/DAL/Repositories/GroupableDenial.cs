/*
 * Holds one denial flattened to plain fields, with hour, week and month bucket dates and the hour
 * of day, all in UTC. Its setters are internal, so code outside the assembly can only read the
 * values.
 */
using System;

namespace BravaTia.Server.DAL.Repositories
{
    internal class GroupableDenial
    {
        public string FeatureName { get; internal set; }
        public string Vendor { get; internal set; }
        public int LicenseServerID { get; internal set; }
        public string UserName { get; internal set; }
        public string UserGroupName { get; internal set; }
        public string WorkstationName { get; internal set; }
        public int NumOfLicenses { get; internal set; }
        public string LicenseServerDescription { get; internal set;}
        public DateTime DenialHourDateUTC { get; internal set; }
        public DateTime DenialWeekDateUTC { get; internal set; }
        public DateTime DenialMonthDateUTC { get; internal set; }
        public int DenialHourInDayUTC { get; internal set; }
    }
}
