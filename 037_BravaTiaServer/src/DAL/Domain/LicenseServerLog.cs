/*
 * Holds a server ID, its description and the optional latest full-log time.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseServerLog
    {
        public virtual int ID { get; set; }
        public virtual string Description { get; set; }
        public virtual DateTime? MaxFullLogTime { get; set; }
    }

}
