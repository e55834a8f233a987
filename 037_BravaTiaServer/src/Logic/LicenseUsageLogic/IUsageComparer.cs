/*
 * Compares usage records by value across twelve fields, among them ID, times, user, workstation,
 * source, accuracy flag and license count, so separately loaded copies count as the same usage in
 * sets and dictionaries.
 */
using System;
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    internal sealed class IUsageComparer : IEqualityComparer<IUsage>
    {
        /// <summary>
        /// Two nulls, or two references to one object, are equal; a single null is not.
        /// </summary>
        public Boolean Equals(IUsage x, IUsage y)
        {
            if (ReferenceEquals(x, y))
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.ID == y.ID
                && x.StartTime == y.StartTime
                && x.EndTime == y.EndTime
                && x.UserName == y.UserName
                && x.CreationSource == y.CreationSource
                && x.EndTimeCandidate == y.EndTimeCandidate
                && x.EndTimeEstimated == y.EndTimeEstimated
                && x.EndTimeExecutionDateUTC == y.EndTimeExecutionDateUTC
                && x.FeatureIsAccurate == y.FeatureIsAccurate
                && x.NumOfLicenses == y.NumOfLicenses
                && x.OutputExecutionTimeUtc == y.OutputExecutionTimeUtc
                && x.Workstation == y.Workstation;
        }

        /// <summary>
        /// XORs each field's hash, shifted by a growing bit count, so the same value in different
        /// fields weighs differently. Null strings hash as empty, which keeps records that Equals
        /// accepts on the same hash. A null record hashes to -1.
        /// </summary>
        public Int32 GetHashCode(IUsage x)
        {
            if (x == null)
            {
                return -1;
            }

            return x.ID.GetHashCode()
                 ^ x.StartTime.GetHashCode() << 1
                 ^ x.EndTime.GetHashCode() << 2
                 ^ (x.UserName ?? String.Empty).GetHashCode() << 3
                 ^ x.CreationSource.GetHashCode() << 4
                 ^ x.EndTimeCandidate.GetHashCode() << 5
                 ^ x.EndTimeEstimated.GetHashCode() << 6
                 ^ x.EndTimeExecutionDateUTC.GetHashCode() << 7
                 ^ x.FeatureIsAccurate.GetHashCode() << 8
                 ^ x.NumOfLicenses.GetHashCode() << 9
                 ^ x.OutputExecutionTimeUtc.GetHashCode() << 10
                 ^ (x.Workstation ?? String.Empty).GetHashCode() << 11;
        }
    }
}
