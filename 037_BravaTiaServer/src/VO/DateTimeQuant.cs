using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    // please, keep this structure immutable
    [DebuggerDisplay("{Time}: {Quant}")]
    public struct DateTimeQuant
    {
        /// <summary>
        /// Value type pairing a point in time with a count. Setters are private, so an instance
        /// cannot change after it is built.
        /// </summary>
        public DateTimeQuant(DateTime date, int quant)
        {
            Date = date;
            Quant = quant;
        }

        /// <summary>
        /// A data value
        /// </summary>
        public DateTime Date { get; private set; }

        /// <summary>
        /// Number of users (sessions) for the data
        /// </summary>
        public int Quant { get; private set; }
    }

    // please, keep this structure immutable
    [DebuggerDisplay("{Date}: {Quant}")]
    public sealed class SlimDateTimeQuant
    {
        /// <summary>
        /// Reference-type counterpart keyed by SlimDateTime. Its get-only properties keep it
        /// immutable, and it is sealed so it cannot be subclassed.
        /// </summary>
        public SlimDateTimeQuant(SlimDateTime date, int quant)
        {
            Date = date;
            Quant = quant;
        }

        /// <summary>
        /// A data value
        /// </summary>
        public SlimDateTime Date { get; }

        /// <summary>
        /// Number of users (sessions) for the data
        /// </summary>
        public int Quant { get; }
    }
}
