using System;
using System.Collections.Generic;
using System.Linq;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Domain.TokenFlex
{
    /// <summary>
    /// A token family groups features under a token rate with a validity window. The Is* members
    /// are character flags.
    /// </summary>
    public class TFlexFamily
    {
        public virtual int? ID { get; set; }
        public virtual string FamilyName { get; set; }
        public virtual string Vendor { get; set; }
        public virtual IList<TFlexFamilyFeature> Features { get; set; }
        public virtual string FeaturesString
        {
            get
            {
                // Feature names are sorted, so two families with the same features in any order
                // give the same string; a null feature list gives an empty string.
                return string.Join(";", Features.OrEmpty().Select(f => f.FeatureName).OrderBy(f => f));
            }
        }
        public virtual int TokenRate { get; set; }
        public virtual char IsDefault { get; set; }
        public virtual char IsUnassigned { get; set; }
        public virtual char IsPending { get; set; }
        public virtual DateTime DateFrom { get; set; }
        public virtual DateTime? DateTo { get; set; }
    }

    /// <summary>
    /// This comparer only check if 2 instances of TFlexFamily are associated with the same Token Family
    /// The idea is to compare 2 sets of families to find out which ones are deleted and which ones are inserted
    /// </summary>
    public class TFlexFamilyComparer: IEqualityComparer<TFlexFamily>
    {
        /// <summary>
        /// Families are equal when their IDs match, so two unsaved instances, both with a null ID,
        /// count as equal.
        /// </summary>
        public bool Equals(TFlexFamily x, TFlexFamily y)
        {
            if (x == null && y == null)
                return true;

            if (x == null || y == null)
                return false;

            if (ReferenceEquals(x, y))
                return true;

            return x.ID == y.ID;
        }

        /// <summary>
        /// One FNV-style mixing step over the ID; it stays consistent with Equals, since equal IDs
        /// give equal hashes.
        /// </summary>
        public int GetHashCode(TFlexFamily obj)
        {
            unchecked // Overflow is fine, just wrap
            {
                int hash = (int)2166136261;
                hash = hash * 16777619 ^ obj.ID.GetHashCode();
                return hash;
            }
        }
    }
}
