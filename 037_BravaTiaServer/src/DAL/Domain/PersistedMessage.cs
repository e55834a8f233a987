/*
 * Persisted message received from a license-manager host, keyed by customer, host and port. It
 * stores the raw body bytes along with type, status, local and insert times, and zip and
 * multi-part flags.
 */
using System;
using BravaTia.Shared.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class PersistedMessage
    {
        public virtual int ID { get; set; }

        [StringLength(50)]
        public virtual string CustomerName { get; set; }

        public virtual string LMServer { get; set; }

        public virtual int Port { get; set; }

        public virtual MessageTypes MsgType { get; set; }
        
        public virtual DateTime MsgLmLocalTime { get; set; }
        
        public virtual bool IsZipped { get; set; }

        public virtual bool IsMultiPart { get; set; }

        public virtual int MsgStatus { get; set; }

        public virtual byte[] MsgBody { get; set; }
        
        public virtual DateTime InsertDateUtc { get; set; }

        /// <summary>
        /// Produces a one-line log description. The body, status and flags are left out so large
        /// payloads never appear in logs.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Message ID: {0} Customer name: {1}  Host: {2} Port: {3} Request time (Local): {4} Message type: {5}",ID, CustomerName, LMServer, Port, MsgLmLocalTime, MsgType);
        }
    }
}
