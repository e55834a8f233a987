/*
 * Compares IUsage records by value for any collection or query that takes an
 * IEqualityComparer<IUsage>; two records are equal only when all twelve listed fields match.
 */
namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    using System.Collections.Generic;
    using BravaTia.Server.DAL.Domain;


    /// <summary>
    /// It implements reference and value comparison between session pairs
    /// </summary>
    internal sealed class UsageComparer : IEqualityComparer<IUsage>
    {
        #region IEqualityComparer<IUsage> Members

        #region Equals

        public bool Equals(IUsage x, IUsage y)
        {
            // The same reference, including two nulls, counts as equal; a single null never does.
            if (ReferenceEquals(x, y)) return true;
            if (x == null || y == null) return false;

            // UserName and Workstation use string ==, so those comparisons are ordinal and
            // case-sensitive.
            return
                x.ID == y.ID &&
                x.StartTime == y.StartTime &&
                x.EndTime == y.EndTime &&
                x.UserName == y.UserName &&
                x.CreationSource == y.CreationSource &&
                x.EndTimeCandidate == y.EndTimeCandidate &&
                x.EndTimeEstimated == y.EndTimeEstimated &&
                x.EndTimeExecutionDateUTC == y.EndTimeExecutionDateUTC &&
                x.FeatureIsAccurate == y.FeatureIsAccurate &&
                x.NumOfLicenses == y.NumOfLicenses &&
                x.OutputExecutionTimeUtc == y.OutputExecutionTimeUtc &&
                x.Workstation == y.Workstation;
        }

        #endregion

        #region GetHashCode

        public int GetHashCode(IUsage x)
        {
            if (x == null)
                return -1;

            // Each field hash is shifted by a different amount before the XOR, so equal values in
            // different fields do not cancel each other. Null strings are hashed as the empty
            // string so the hash never dereferences null.
            return
                x.ID.GetHashCode() ^
                (x.StartTime.GetHashCode() << 1) ^ (x.EndTime.GetHashCode() << 2) ^ ((x.UserName ?? string.Empty).GetHashCode() << 3) ^ (x.CreationSource.GetHashCode() << 4) ^
                (x.EndTimeCandidate.GetHashCode() << 5) ^ (x.EndTimeEstimated.GetHashCode() << 6) ^ (x.EndTimeExecutionDateUTC.GetHashCode() << 7) ^
                (x.FeatureIsAccurate.GetHashCode() << 8) ^ (x.NumOfLicenses.GetHashCode() << 9) ^ (x.OutputExecutionTimeUtc.GetHashCode() << 10) ^
                ((x.Workstation ?? string.Empty).GetHashCode() << 11);

        }
        #endregion

        #endregion
    }
}
