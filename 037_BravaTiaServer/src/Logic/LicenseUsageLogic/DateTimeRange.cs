/*
 * Models a time span that starts at From and ends just before To, or never ends when To is null.
 * The constructor rejects a start later than the end. Include tests membership, IsRightInfinity
 * reports an open end, and equality and hashing compare both bounds, so instances can serve as
 * dictionary keys. The static ToString formats bounds in the invariant culture by default and
 * prints "Infinity" for a missing one.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    [DebuggerDisplay("{From} - {To}")]
    sealed class DateTimeRange : IEquatable<DateTimeRange>
    {
        public DateTimeRange(System.DateTime from, System.DateTime? to = null)
        {
            // Only a present end is checked. From equal to To is allowed and gives a range that
            // Include never matches.
            if (to.HasValue)
            {
                if (from > to.Value)
                {
                    throw new ArgumentException("from > to [" + ToString(from, to) + "]");
                }
            }

            this.From = from;
            this.To = to;
        }

        #region Properties

        public System.DateTime From { get; }

        public System.DateTime? To { get; }

        #endregion

        #region Methods

        #region Public

        public bool Include(System.DateTime value)
        {
            // The range is half-open. With From=10:00 and To=12:00, the value 10:00 is included
            // but 12:00 is not. With a null To, every value at or after From is included.
            return (value >= this.From) && (!this.To.HasValue || ((value < this.To) && this.To.HasValue));
        }

        public bool IsRightInfinity => !this.To.HasValue;

        #endregion

        #region Interface IEquatable

        public bool Equals(DateTimeRange other)
        {
            // если мы проверяем не с чем
            if (other == null)
            {
                return false;
            }

            // если хоть дата начала разная - период разный
            if (this.From != other.From)
            {
                return false;
            }

            // если дата окончания одна и та же - периоды “одинаковые”.
            return this.To == other.To;
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return this.Equals(obj as DateTimeRange);
        }

        public override int GetHashCode()
        {
            // A null To hashes to 0, so an open range hashes to the hash of From alone. This stays
            // consistent with Equals.
            return this.From.GetHashCode() ^ this.To.GetHashCode();
        }

        public static string ToString(System.DateTime? from, System.DateTime? to, IFormatProvider formatProvider = null)
        {
            formatProvider = formatProvider ?? CultureInfo.InvariantCulture;

            // Either bound may be null here, which is why this overload also serves the
            // constructor's error message.
            var fromText = from?.ToString(formatProvider) ?? "Infinity";
            var toText = to?.ToString(formatProvider) ?? "Infinity";

            return fromText + " - " + toText;
        }

        public override string ToString()
        {
            return ToString(this.From, this.To);
        }

        #endregion

        #endregion
    }
}
