/*
 * Persisted console alert record. It carries the delivery time, an optional owning server, the
 * text and classification, and the user and network details of the event that raised it.
 * ConsoleAlertRepository treats a Severity equal to the System name as a separate kind of alert,
 * keeping one row per MessageType and Source.
 */
using System;

using BravaTia.Server.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public partial class ConsoleAlert
    {
        public ConsoleAlert() 
        {
        }

        public virtual int ID { get; set; }        
        /// <summary>
        /// ConsoleAlertRepository compares this value against a one-hour window when it rejects
        /// duplicate alerts, and sets it to the current UTC time when it refreshes a system alert.
        /// </summary>
        public virtual DateTime DeliveryTimeUTC { get; set; }
        public virtual LicenseServer ParentServer { get; set; }

        public virtual string AlertTitle { get; set; }
        public virtual string Description { get; set; }
        public virtual ConsoleAlertMessageType MessageType { get; set; }
        /// <summary>
        /// Stored as the AlertSeverity name string. The repository compares it with
        /// AlertSeverity.System.ToString(), so a different spelling would skip the system-alert
        /// path.
        /// </summary>
        public virtual string Severity { get; set; }

        public virtual string User {get; set; }
        public virtual string Remote { get; set; }
        public virtual string RemoteIpAddress { get; set; }
        public virtual string Domain { get; set; }
        public virtual string SourceIpAddress { get; set; }
        
        // Contains the passed key
        public virtual string Key { get; set; }
        // Features carrying the Passed Passed key
        public virtual string AffectedEntities { get; set; }
        public virtual string Host { get; set; }

        public virtual AlertSource Source { get; set; }
    }
}
