using BravaTia.Server.DAL.Domain.TokenFlex;
using System;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// A usage session of one day as the nightly token computation reads it: its feature, user,
    /// times (EndTimeUTC null while open) and the part of its duration inside the day. Family is
    /// set afterwards from the family tree (null when the feature belongs to no family).
    /// </summary>
    public class SessionForTFlexComputations
    {
        public int SessionID { get; set; }
        public string Feature { get; set; }
        public int UserID { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime? EndTimeUTC { get; set; }
        public TimeSpan SessionDurationWithinFilter { get; set; }
        public TFlexFamily Family { get; set; }
    }
}
