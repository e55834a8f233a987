using BravaTia.Server.Enums;
using System;

namespace BravaTia.Server.DAL.Domain
{
    /// <summary>
    /// Alert shown in the console, tied to a license server, with its source and message type.
    /// </summary>
    public class ConsoleAlert
    {
        public virtual int ID { get; set; }
        public virtual string AlertTitle { get; set; }

        public virtual string Severity { get; set; }

        public virtual DateTime DeliveryTimeUTC { get; set; }

        public virtual LicenseServer ParentServer { get; set; }

        public virtual string Description { get; set; }

        public virtual AlertSource Source { get; set; }

        public virtual ConsoleAlertMessageType MessageType { get; set; }
    }
}
