/*
 * Pairs a DateTimeRange with a license-count limit as an immutable value with value equality; two
 * limits match when their Limit values are equal and their ranges match through the range's own
 * Equals.
 */
using System;
using System.Diagnostics;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    [DebuggerDisplay("[{Range}] = {Limit}")]
    internal sealed class UsageLimit : IEquatable<UsageLimit>
    {
        #region .ctor

        public UsageLimit(DateTimeRange range, int limit)
        {
            if (range == null)
            {
                throw new ArgumentNullException(nameof(range));
            }

            // Zero and positive limits are kept as given. -99 is the only negative accepted and is
            // stored as int.MaxValue, so UsageLimit(r, -99) equals UsageLimit(r, int.MaxValue).
            if ((limit < 0) && (limit != -99))
            {
                throw new ArgumentOutOfRangeException($"limit [{limit}]");
            }

            Range = range;
            Limit = limit == -99 ? int.MaxValue : limit;
        }
        #endregion

        #region Properties

        public DateTimeRange Range { get; }
        public int Limit { get; }
        #endregion

        #region IEquatable<UsageLimit> Members 

        public static bool operator ==(UsageLimit left, UsageLimit right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(UsageLimit left, UsageLimit right)
        {
            return !Equals(left, right);
        }

        public bool Equals(UsageLimit other)
        {
            // other != null goes through the overloaded operator to the static object.Equals,
            // which returns on a null argument without calling back here, so the chain ends.
            return other != null && other.Limit == Limit && Equals(other.Range, Range);
        }

        #endregion

        #region Overrides

        public override bool Equals(object obj)
        {
            return Equals(obj as UsageLimit);
        }

        public override int GetHashCode()
        {
            // Range must be non-null here, which the constructor guarantees.
            return Range.GetHashCode() ^ Limit.GetHashCode();
        }

        public override string ToString()
        {
            return $"[{Range}] = {Limit}";
        }
        #endregion
    }
}
