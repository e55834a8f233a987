/*
 * Keeps token families per vendor as time-bounded rows: a family is open while DateTo is null, and
 * closing one stamps DateTo with the current UTC time instead of deleting the row. Most operations
 * come in pairs: a public overload that opens a customer session and transaction and commits, and
 * an overload taking an existing ISession so a caller can combine several steps in one
 * transaction. InitStructure seeds a vendor from its default-family rows plus an Unassigned
 * family. ReopenFamily closes a row and inserts a copy that carries the same features. The read
 * methods return open families, families overlapping a date range, or one row per distinct name.
 */
using Newtonsoft.Json;
using log4net;
using NHibernate;
using NHibernate.Linq;
using SeltaNo;
using BravaTia.Server.DAL.Domain.TokenFlex;
using BravaTia.Server.VO.TokenFlex;
using SeltaNo.DbCore.HqlLayer;
using BravaTia.Shared;
using SeltaNo.Shared;
using BravaTia.Server.DAL.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BravaTia.Server.DAL.Repositories.TokenFlex
{
    public class TFlexFamilyRepository : RepositoryBase<TFlexFamily, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(TFlexFamilyRepository));

        private static readonly string UNASSIGNED_FAMILY_NAME = "Unassigned";

        /// <summary>
        /// The key selector item.ID is handed to the base repository, and CustomerName, which picks
        /// the database session for every method here, comes from the base as well.
        /// </summary>
        public TFlexFamilyRepository(string customerName)
            : base(customerName, item => item.ID)
        {
        }

        /// <summary>
        /// Single source for DateFrom and DateTo values, so every start and end stamp written by
        /// this class is UTC.
        /// </summary>
        private DateTime GetDateForFamilyStartEnd()
        {
            return DateTime.UtcNow;
        }

        public async Task InitStructure(string vendor, bool resetCurrent)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    DateTime eventTime = GetDateForFamilyStartEnd();

                    CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

                    // Update DateTo of all current families if needed
                    if (resetCurrent)
                    {
                        // With resetCurrent, the vendor row is marked uninitialised and every open
                        // family of the vendor is closed at the same eventTime, so the open-family
                        // check below then finds none and the defaults are seeded again.
                        await session.Query<TFlexVendor>().Where(f => f.Vendor == vendor)
                        .UpdateAsync(f => new { IsInitialized = '0' }, cancellationTokenSource.Token);

                        HqlTable<TFlexFamily> tableFamily = Hql.Table<TFlexFamily>();
                        HqlUpdate<TFlexFamily> updateFamilies = Hql.Update<TFlexFamily>(tableFamily, Hql.And(
                            Hql.Equal<TFlexFamily, string>(tableFamily.Column(item => item.Vendor), vendor),
                            Hql.IsNull(tableFamily.Column(item => item.DateTo))
                        ))
                        .Set(item => item.DateTo, eventTime);
                        await HqlExtensions.ExecuteUpdateAsync(session, updateFamilies);
                    }

                    // If there are no open families, Add Default Unassigned family
                    if (!await session.Query<TFlexFamily>().Where(f => f.Vendor == vendor && f.DateTo == null).AnyAsync())
                    {
                        // Copies every default row of the vendor into TFlexFamily as one
                        // insert-from-select, marked default and pending and starting at
                        // eventTime; the returned value is the number of rows inserted.
                        var families = await session.Query<TFlexFamilyDefault>().Where(fd => fd.Vendor == vendor)
                            .InsertIntoAsync<TFlexFamilyDefault, TFlexFamily>(c => new TFlexFamily
                            {
                                FamilyName = c.FamilyName,
                                Vendor = c.Vendor,
                                TokenRate = c.TokenRate,
                                IsDefault = '1',
                                IsPending = '1',
                                IsUnassigned = '0',
                                DateFrom = eventTime
                            }, cancellationTokenSource.Token);
                        // The Unassigned family is added only when at least one default was
                        // copied; with zero defaults only an error is logged, and the commit below
                        // still runs.
                        if (families > 0)
                        {
                            await session.SaveAsync(new TFlexFamily
                            {
                                FamilyName = UNASSIGNED_FAMILY_NAME,
                                Vendor = vendor,
                                TokenRate = 0,
                                IsDefault = '1',
                                IsPending = '0',
                                IsUnassigned = '1',
                                DateFrom = eventTime
                            });
                        }
                        else
                        {
                            _logger.Error($"No default families found for vendor {vendor}");
                        }
                    }
                    // The reset, the seeding and the Unassigned row share this one transaction; if
                    // an await above throws, the transaction is disposed without a commit, so none
                    // of them is kept.
                    await transaction.CommitAsync();
                }
            }
        }

        public int AddFamily(TFlexFamily family)
        {
            int res;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    res = AddFamily(session, family);
                    transaction.Commit();
                }
            }
            return res;
        }

        /// <summary>
        /// DateFrom is always overwritten with the current time, whatever the caller set, and the
        /// identifier returned by Save is unboxed to int.
        /// </summary>
        public int AddFamily(ISession session, TFlexFamily family)
        {
            family.DateFrom = GetDateForFamilyStartEnd();
            return (int)session.Save(family);
        }

        /// <summary>
        /// Sets DateTo only on the row whose ID matches family.ID, through an HQL update rather
        /// than by changing the passed entity.
        /// </summary>
        public void CloseFamily(ISession session, TFlexFamily family)
        {
            HqlTable<TFlexFamily> tableFamily = Hql.Table<TFlexFamily>();
            HqlUpdate<TFlexFamily> updateFamily = Hql.Update<TFlexFamily>(tableFamily,
                    Hql.Equal<TFlexFamily, int?>(tableFamily.Column(item => item.ID), family.ID))
                .Set(item => item.DateTo, GetDateForFamilyStartEnd());
            HqlExtensions.ExecuteUpdate(session, updateFamily);
        }

        public void CloseFamily(TFlexFamily family)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    CloseFamily(session, family);
                    transaction.Commit();
                }
            }
        }

        public void UpdateFamily(TFlexFamily family)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    UpdateFamily(session, family);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Attaches the given entity to the session as an update; its changes are written when the
        /// surrounding transaction commits.
        /// </summary>
        public void UpdateFamily(ISession session, TFlexFamily family)
        {
            session.Update(family);
        }

        /// <summary>
        /// Returns the ID of the new row. The old row is closed and a copy starts at a fresh
        /// timestamp taken just after, so the two periods meet. IsUnassigned and ID are not copied,
        /// and DateTo stays unset, so the copy is open.
        /// </summary>
        public int ReopenFamily(ISession session, TFlexFamily family)
        {
            int res = -1;
            CloseFamily(session, family);
            TFlexFamily newFamily = new TFlexFamily()
            {
                FamilyName = family.FamilyName,
                Vendor = family.Vendor,
                IsDefault = family.IsDefault,
                IsPending = family.IsPending,
                TokenRate = family.TokenRate
            };
            res = AddFamily(session, newFamily);

            TokenFlexRepository tfRepo = new TokenFlexRepository(CustomerName);

            // Features are re-linked to the new row by name, one by one, blocking on each async
            // call inside the caller's session.
            foreach (var feat in family.Features)
                tfRepo.AddNewFeatureToFamily(session, newFamily, feat.FeatureName).GetAwaiter().GetResult();
            return res;
        }

        public IList<TFlexFamily> GetOpenVendorFamilies(string vendor, bool includeFeatures = true, List<int> familiesIds = null)
        {
            IList<TFlexFamily> res = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    res = GetOpenVendorFamilies(session, vendor, includeFeatures, familiesIds);
                }
            }
            return res;
        }

        public IList<TFlexFamily> GetOpenVendorFamilies(ISession session, string vendor, bool includeFeatures = true, List<int> familiesIds = null)
        {
            var q = session.Query<TFlexFamily>();
            if (includeFeatures)
                q = q.Fetch(f => f.Features);
            q = q.Where(f => f.Vendor == vendor && f.DateTo == null);
            // A null or empty list means no ID filter; for example [3, 7] returns only IDs 3 and
            // 7, and only if they are still open.
            if (!familiesIds.IsNullOrEmpty())
                q = q.Where(f => familiesIds.Contains(f.ID.Value));
            return q.ToList();
        }

        /// <summary>
        /// A call with only a session and a vendor binds to this overload, since it needs no
        /// default arguments, so it returns a Task and always fetches features.
        /// </summary>
        public async Task<IList<TFlexFamily>> GetOpenVendorFamilies(ISession session, string vendor)
        {
            var result = await session.Query<TFlexFamily>()
              .Fetch(f => f.Features)
              .Where(f => f.Vendor == vendor && f.DateTo == null).ToListAsync();
            return result;
        }

        public TFlexFamily GetOpenFamilyByName(string vendor, string familyName)
        {
            TFlexFamily res = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    res = GetOpenFamilyByName(session, vendor, familyName);
                }
            }
            return res;
        }

        /// <summary>
        /// Throws if the vendor has more than one open family with that name; returns null if it
        /// has none.
        /// </summary>
        public TFlexFamily GetOpenFamilyByName(ISession session, string vendor, string familyName)
        {
            return session.Query<TFlexFamily>()
                .Where(f => f.Vendor == vendor)
                .Where(f => f.FamilyName == familyName)
                .Where(f => f.DateTo == null)
                .SingleOrDefault();
        }

        public async Task<List<TFlexFamily>> GetFamiliesPerDateRange(string vendor, DateTime utcStartOfDay, DateTime utcEndOfDay)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (session.BeginTransaction())
                {
                    return await GetFamiliesPerDateRange(session, vendor, utcStartOfDay, utcEndOfDay);
                }
            }
        }

        /// <summary>
        /// A row overlaps the range when it started by utcEndOfDay and is either still open or
        /// closed no earlier than utcStartOfDay. Grouping then runs in memory and keeps, per name,
        /// the row with the latest DateFrom, so when a family was closed and reopened within the
        /// range, the reopened row wins. Repeated rows from the features join fall into the same
        /// group.
        /// </summary>
        public async Task<List<TFlexFamily>> GetFamiliesPerDateRange(ISession session, string vendor, DateTime utcStartOfDay, DateTime utcEndOfDay)
        {
            return
                    (await session.QueryOver<TFlexFamily>()
                                .Fetch(SelectMode.Fetch, f => f.Features)
                                .Where(f => f.Vendor == vendor)
                                .Where(f => f.DateFrom <= utcEndOfDay)
                                .Where(f => f.DateTo == null || f.DateTo >= utcStartOfDay).ListAsync())
                    .GroupBy(f => f.FamilyName)
                    .Select(g => g.OrderByDescending(gg => gg.DateFrom).First()).ToList();
        }

        /// <summary>
        /// Only families with at least one feature count. Per name, the greatest DateTo is kept,
        /// with null mapped to DateTime.MaxValue, so an open row outranks every closed row of that
        /// name.
        /// </summary>
        public IList<TokenFlexDistinctFamily> GetVendorDistinctFamilies(string vendor)
        {
            IList<TokenFlexDistinctFamily> fams = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true))
            {
                using (ITransaction transaction = session.BeginTransaction())
                {
                    fams = session.Query<TFlexFamily>()
                        .Where(f => f.Vendor == vendor && f.Features.Count > 0)
                        .GroupBy(f => f.FamilyName, f => f.DateTo, (key, dateTo) => new TokenFlexDistinctFamily { FamilyName = key, DateTo = dateTo.Select(d => (d ?? DateTime.MaxValue)).Max() })
                        .OrderBy(g => g.FamilyName).ToList();
                }
            }
            foreach (var f in fams)
            {
                if (f.DateTo?.Year == DateTime.MaxValue.Year)
                    f.DateTo = null;
            }
            return fams;
        }
    }
}
