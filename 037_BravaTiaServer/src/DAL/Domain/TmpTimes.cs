/*
 * Rows holding a string ID, a UTC start, an optional UTC end and an optional total count.
 */
using System;

namespace BravaTia.Server.DAL.Domain
{
    public class TmpTimes
    {
        [StringLength(30)]
        [NotNull]
        public virtual string ID { get; set; }

        public virtual DateTime StartUTC { get; set; }

        public virtual DateTime? EndUTC { get; set; }

        public virtual int? TotalCount { get; set; }
    }

}
