/*
 * Persisted status sample for one license manager host. It holds the reported status and vendor
 * message, the sampling interval, the UTC send time, and optional offline-handling and
 * latest-start times.
 */
using System;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class BrokerLmPortStatus
    {
        public virtual int ID { get; set; }

        public virtual LMHost ParentHost { get; set; }
        
        public virtual LicenseManagerStatus Status { get; set; }

        public virtual string VendorStatusMessage { get; set; }

        public virtual int SampleInterval { get; set; }

        public virtual DateTime SendTimeUtc { get; set; }

        public virtual DateTime? OfflineHandledTimeUTC { get; set; }

        public virtual DateTime? LatestStartTime { get; set; }

    }    
}
