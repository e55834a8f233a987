/*
 * Pairs a moment in time with a usage limit. The constructor accepts non-negative limits or the
 * -99 marker and rejects any other negative value.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System.Diagnostics;

    [DebuggerDisplay("{Time} - {UsageLimit}")]
    public struct DateTimeUsageLimit
    {
        public DateTimeUsageLimit(System.DateTime time, int usageLimit)
            : this()
        {
            if (usageLimit < 0 && usageLimit != -99 /*UNLIMITED*/)
            {
                throw new System.ArgumentOutOfRangeException("usageLimit");
            }

            this.Time = time;
            // The -99 marker is stored as int.MaxValue. Any comparison against UsageLimit
            // therefore treats it as a limit that is never reached, and the original marker cannot
            // be read back.
            this.UsageLimit = usageLimit == -99/*UNLIMITED*/ ? int.MaxValue : usageLimit;
        }

        public System.DateTime Time { get; private set; }

        public int UsageLimit { get; private set; }

        public override string ToString()
        {
            return string.Format("[Date:{0}, Level:{1}]", this.Time, this.UsageLimit);
        }
    }
}
