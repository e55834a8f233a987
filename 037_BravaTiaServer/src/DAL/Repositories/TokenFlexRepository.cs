/*
 * Reads and writes vendor, family and feature rows for one customer's database through NHibernate.
 * Methods without a session parameter open their own session for CustomerName and run inside a
 * transaction, then return their results after the session closes. Overloads that take a session
 * leave opening, flushing and committing to the caller. The read methods never commit their
 * transaction, while UpdateVendor commits explicitly. UpdateVendorDefaultFamilies deletes, flushes
 * and then saves, so the caller's transaction decides whether a vendor's default families are
 * replaced as a whole.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using log4net;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.DAL.Repositories;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using SeltaNo.DbCore.HqlLayer;
using System.Security.Policy;
using System.Threading.Tasks;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Repository whose base entity is TFlexFamily keyed by a nullable int, although most queries
    /// here target vendors and features.
    /// </summary>
    public class TokenFlexRepository : RepositoryBase<TFlexFamily, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TokenFlexRepository));

        /// <summary>
        /// The selector item =&gt; item.ID tells the base class how to read a family's key.
        /// </summary>
        public TokenFlexRepository(string custName) : base(custName, item => item.ID)
        {
        }

        public async Task<IList<TFlexVendor>> GetInitializedVendors()
        {
            IList<TFlexVendor> vendors = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Flags are stored as chars, so only vendors whose IsInitialized equals '1'
                    // are returned. The list is built before the session is disposed, which leaves
                    // the returned entities detached.
                    vendors = await (
                        from v in session.Query<TFlexVendor>()
                        where v.IsInitialized == '1'
                        select v
                    ).ToListAsync();
                }
            }

            return vendors;
        }

        public IList<TFlexVendor> GetVendors()
        {
            IList<TFlexVendor> vendors = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    vendors = (
                        from v in session.Query<TFlexVendor>()
                        select v
                    ).ToList();
                }
            }

            return vendors;
        }

        public TFlexVendor GetVendor(string vendor)
        {
            TFlexVendor result = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Delegates to the session overload so both paths share one query.
                    result = GetVendor(session, vendor);
                }
            }

            return result;
        }

        public TFlexVendor GetVendor(NHibernate.ISession session, string vendor)
        {
            // SingleOrDefault returns null when no vendor has this name and throws if more than
            // one row matches.
            return (
                from v in session.Query<TFlexVendor>()
                where v.Vendor == vendor
                select v
            ).SingleOrDefault();
        }

        public async Task<TFlexVendor> GetVendorAsync(NHibernate.ISession session, string vendor)
        {
            return await (
                from v in session.Query<TFlexVendor>()
                where v.Vendor == vendor
                select v
            ).SingleOrDefaultAsync();
        }

        public void UpdateVendor(TFlexVendor vendor)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    UpdateVendor(session, vendor);
                    // The commit writes the update; disposing the transaction without it would
                    // roll the change back.
                    transaction.Commit();
                }
            }
        }

        public void UpdateVendor(NHibernate.ISession session, TFlexVendor vendor)
        {
            // Update attaches the given vendor to the session; the SQL runs only when the caller
            // flushes or commits.
            session.Update(vendor);
        }

        public async Task<int> UpdateVendorComputationDate(TFlexVendor vendor, DateTime date, NHibernate.ISession session)
        {
            var v = Hql.Table<TFlexVendor>();

            // Bulk HQL update that runs directly against the database and bypasses entities
            // already loaded in the session. Only the date part is stored, so a value of 14:30
            // becomes 00:00 of the same day. The method returns the count reported by
            // ExecuteUpdateAsync.
            var queryItem = Hql.Update(v, Hql.Equal(v.Column<int?>(expr => expr.ID), vendor.ID))
                .Set(v.Column<DateTime?>(item => item.RecentSuccessfulComputationDateUTC), date.Date);

            return await session.ExecuteUpdateAsync(queryItem);
        }

        internal async Task AddNewFeatureToFamily(ISession session, TFlexFamily actualFamily, string featureName)
        {
            // New features start as pending ('1'). The insert is queued in the caller's session
            // and is committed by the caller.
            var newTFlexFamilyFeature = new TFlexFamilyFeature
            {
                Family = actualFamily,
                FeatureName = featureName,
                IsPending = '1'
            };

            await session.SaveAsync(newTFlexFamilyFeature);
        }

        public async Task<TFlexFamilyFeature> GetFeatureByName(string vendor, string featureName)
        {
            TFlexFamilyFeature result = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    TFlexFamily tFlexFamilyAlias = null;

                    // Only features belonging to a current family of the vendor are matched,
                    // meaning DateTo is null. If the name occurs in two current families,
                    // SingleOrDefaultAsync throws.
                    result = await session.QueryOver<TFlexFamilyFeature>()
                        .JoinAlias(f => f.Family, () => tFlexFamilyAlias)
                        .Where(ff => ff.FeatureName == featureName)
                        .Where(() => tFlexFamilyAlias.Vendor == vendor && tFlexFamilyAlias.DateTo == null)
                        .SingleOrDefaultAsync();
                }
            }

            return result;
        }

        public async Task<IList<TFlexFamilyFeatureDefault>> GetVendorDefaultFamilyFeatures(NHibernate.ISession session, string vendor)
        {
            TFlexFamilyDefault tFlexFamilyDefaultAlias = null;

            // Returns every default feature of the vendor's default families, or an empty list
            // when there are none.
            var result = await session.QueryOver<TFlexFamilyFeatureDefault>()
                .JoinAlias(f => f.Family, () => tFlexFamilyDefaultAlias)
                .Where(() => tFlexFamilyDefaultAlias.Vendor == vendor)
                .ListAsync();

            return result;
        }

        public IList<string> GetVendorsOfPendingUnassignedFeatures()
        {
            IList<string> vendors = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Yields one vendor entry per matching feature, so a vendor can appear several
                    // times. Unlike GetVendorsOfPendingFamilies, no Distinct is applied here.
                    // Fetch loads each family in the same query.
                    vendors = (
                        from ff in session.Query<TFlexFamilyFeature>().Fetch(f => f.Family)
                        where ff.Family.IsUnassigned == '1' && ff.Family.DateTo == null
                        select ff.Family.Vendor
                    ).ToList();
                }
            }

            return vendors;
        }

        public IList<string> GetVendorsOfPendingFamilies()
        {
            IList<string> vendors = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    // Distinct is applied to the query, so each vendor with a current pending
                    // family appears once.
                    vendors = (
                        from f in session.Query<TFlexFamily>()
                        where f.IsPending == '1' && f.DateTo == null
                        select f.Vendor
                    ).Distinct()
                    .ToList();
                }
            }

            return vendors;
        }

        public void UpdateVendorDefaultFamilies(NHibernate.ISession session, string vendor, IList<TFlexFamilyDefault> updatedFamilies)
        {
            // Delete all
            foreach (var f in session.Query<TFlexFamilyDefault>().Where(f => f.Vendor == vendor)) {
                session.Delete(f);
            }

            // NHibernate's flush runs inserts before deletes, so this flush sends the deletes
            // first. Without it, new rows could be written while the old ones still exist.
            session.Flush();

            // Insert updated families
            foreach (var f in updatedFamilies) {
                // The saves are left unflushed; the caller's flush or commit writes them together
                // with the deletes.
                session.Save(f);
            }
        }
    }
}
