/*
 * Looks up unmanaged licenses that have no end date (DateToUTC is null) and that no open usage by
 * one user on one workstation points to as its parent license. The results are returned keyed by
 * each license's name and vendor. Callers first set filters through the chainable Append methods,
 * which fill the LicenseStartTimes and FeatureAndVendor collections. ExecuteInternal then reads
 * those collections to build an active-usage subquery and a license query that excludes the ids
 * the subquery returns. Either collection left empty adds no restriction.
 */
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class UnmanagedLicenseWithoutUsagesQuery : EntityQuery<IDictionary<UnmanagedLicenseWithoutUsagesQuery.FeatureVendorKey, License>>
    {
        public UnmanagedLicenseWithoutUsagesQuery(QueryExecutor queryExecutor, int userId, string workstation) : base(queryExecutor)
        {
            UserId = userId;
            Workstation = workstation;
        }

        private int UserId { get; }

        private string Workstation { get; }

        /// <summary>
        /// A set, so the same start time added twice is kept once. When it is empty, usages are not
        /// filtered by start time.
        /// </summary>
        private HashSet<DateTime> LicenseStartTimes { get; } = new HashSet<DateTime>();

        /// <summary>
        /// Duplicate keys are kept here, but they only repeat a name inside one vendor's IN list.
        /// When it is empty, licenses are not filtered by name or vendor.
        /// </summary>
        private IList<FeatureVendorKey> FeatureAndVendor { get; } = new List<FeatureVendorKey>();

        /// <summary>
        /// Dictionary key for the results. Two keys are equal when both strings match exactly with
        /// string ==, so the comparison is case-sensitive.
        /// </summary>
        public sealed class FeatureVendorKey : IEquatable<FeatureVendorKey>
        {
            public FeatureVendorKey(string feature, string vendor)
            {
                Feature = feature;
                Vendor = vendor;
            }

            public string Feature { get; }

            public string Vendor { get; }

            public bool Equals(FeatureVendorKey other)
            {
                return other != null && Feature == other.Feature && Vendor == other.Vendor;
            }

            public override bool Equals(object other)
            {
                return Equals(other as FeatureVendorKey);
            }

            public override int GetHashCode()
            {
                return Feature?.GetHashCode() ?? -1 ^ Vendor?.GetHashCode() ?? -1;
            }

            public override string ToString()
            {
                return Feature + " - " + Vendor;
            }

            public static FeatureVendorKey Create(string feature, string vendor)
            {
                return new FeatureVendorKey(feature, vendor);
            }
        }

        /// <summary>
        /// Returns this so calls can be chained. Values only take effect if added before the query
        /// executes.
        /// </summary>
        public UnmanagedLicenseWithoutUsagesQuery AppendLicenseStartTimeUtc(DateTime value)
        {
            LicenseStartTimes.Add(value);

            return this;
        }

        public UnmanagedLicenseWithoutUsagesQuery AppendFeatureAndVendor(FeatureVendorKey key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            FeatureAndVendor.Add(key);

            return this;
        }

        /// <summary>
        /// Only a null key is rejected, so a null feature or vendor passes through into a key.
        /// </summary>
        public UnmanagedLicenseWithoutUsagesQuery AppendFeatureAndVendor(string feature, string vendor)
        {
            var key = FeatureVendorKey.Create(feature, vendor);
            return AppendFeatureAndVendor(key);
        }

        protected override IDictionary<FeatureVendorKey, License> ExecuteInternal(ISession session)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            // Selects the parent license ids of usages that are still open, meaning neither
            // EndTime nor EndTimeCandidate is set, for this user and workstation. Usages without a
            // parent license are left out.
            var licenseUsages =
                QueryOver.Of<LicenseInUseHS>()
                         .Where(usage => usage.LicenseUser.ID == UserId)
                         .And(usage => usage.Workstation == Workstation)
                         .And(usage => usage.EndTime == null)
                         .And(usage => usage.EndTimeCandidate == null)
                         .And(usage => usage.ParentLicense != null)
                         .Select(Projections.Property<LicenseInUseHS>(x => x.ParentLicense.ID));
            // The result of And is not reassigned; the restriction is added to licenseUsages
            // itself, before it is used as the NOT IN subquery below.
            if (LicenseStartTimes.Any())
            {
                licenseUsages.And(l => l.LmStartTime.IsIn(LicenseStartTimes.ToArray()));
            }

            // Keeps unmanaged licenses with no DateToUTC whose id is not among the active usages
            // above.
            var unmanagedLicensesWithoutUsagesQuery =
                QueryOver.Of<License>()
                         .And(l => l.LicenseType == LicenseTypes.Unmanaged)
                         .AndRestrictionOn(l => l.DateToUTC).IsNull
                         .WithSubquery
                         .WhereProperty(item => item.ID)
                         .NotIn(licenseUsages);

            // Groups names by vendor so each vendor needs one clause. For keys (A,V1), (B,V1) and
            // (C,V2) the filter becomes (Vendor = V1 AND Name IN (A,B)) OR (Vendor = V2 AND Name
            // IN (C)).
            if (FeatureAndVendor.Any())
            {
                var disjunction = new Disjunction();
                var groupByVendor =
                    from item in FeatureAndVendor
                    group item.Feature by item.Vendor into g
                    select g;

                var nameProperty = Projections.Property<License>(item => item.Name);
                var vendorProperty = Projections.Property<License>(item => item.Vendor);

                foreach (var item in groupByVendor)
                {
                    var andCriterion =
                        Restrictions.And(
                            Restrictions.Eq(vendorProperty, item.Key),
                            Restrictions.InG(nameProperty, item));

                    disjunction.Add(andCriterion);
                }

                unmanagedLicensesWithoutUsagesQuery.And(disjunction);
            }

            // The detached query is bound to the caller's session and run here.
            var unmanagedLicensesWithoutUsages =
                unmanagedLicensesWithoutUsagesQuery
                    .GetExecutableQueryOver(session)
                    .List();

            // Single throws InvalidOperationException if two returned licenses share a name and
            // vendor, so each pair must match at most one license.
            return
                unmanagedLicensesWithoutUsages.GroupBy(
                                                  item =>
                                                      FeatureVendorKey.Create(item.Name, item.Vendor))
                                              .ToDictionary(item => item.Key, item => item.Single());
        }
    }
}
