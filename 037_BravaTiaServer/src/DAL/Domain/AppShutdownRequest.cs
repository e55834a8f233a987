/*
 * Records a UTC-timestamped request to shut down the application using license UsedLicenseID.
 */
using BravaTia.Server.Enums;
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class AppShutdownRequest
    {
        public virtual int? ID { get; set; }
        public virtual int UsedLicenseID { get; set; }
        public virtual DateTime RequestTimeUTC { get; set; }
    }
}
