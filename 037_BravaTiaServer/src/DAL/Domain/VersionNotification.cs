/*
 * Holds a version string paired with a notification date and a nullable ID.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class VersionNotification
    {
        public virtual int? ID { get; set; }
        public virtual DateTime NotificationDate { get; set; }
        public virtual string Version { get; set; }
    }
}
