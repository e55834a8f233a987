/*
 * Holds one stored message row: its source server and port, type, status code, a body kept as
 * bytes with flags for zipping and multi-part, and two timestamps; PreV3200Action fills one for
 * each pending lmutil output.
 */
using System;

namespace BravaTia.Actions
{
    public class PersistedMessage
    {
        public virtual int ID { get; set; }

        public virtual string CustomerName { get; set; }

        public virtual string LMServer { get; set; }

        public virtual int Port { get; set; }

        public virtual string MsgType { get; set; }

        public virtual DateTime MsgLmLocalTime { get; set; }

        public virtual bool IsZipped { get; set; }

        public virtual bool IsMultiPart { get; set; }

        public virtual int MsgStatus { get; set; }

        public virtual byte[] MsgBody { get; set; }

        public virtual DateTime InsertDateUtc { get; set; }
    }
}
