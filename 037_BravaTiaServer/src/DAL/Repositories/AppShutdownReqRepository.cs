/*
 * Persists application shutdown requests for one customer's database and answers whether any were
 * made recently. Each public method opens its own NHibernate session for CustomerName, and writes
 * commit one transaction. RemoveMany sends every item through the session-taking Remove, so the
 * whole batch shares one transaction. A fixed 15-minute window, recomputed from the current UTC
 * time on each call, separates recent requests from obsolete ones. The two lookups return or count
 * the recent requests, and DeleteObsoleteRequests purges the obsolete ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using NHibernate.Linq;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public class AppShutdownReqRepository
    {
        public string CustomerName;
        /// <summary>
        /// Static, so all instances share one logger; only DeleteObsoleteRequests writes to it.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AppShutdownReqRepository));

        public AppShutdownReqRepository(string custName)
        {
            this.CustomerName = custName;
        }

        public void Add(AppShutdownRequest request)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Save(request);
                    transaction.Commit();
                }
            }
        }

        public void Update(AppShutdownRequest request)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    session.Update(request);
                    transaction.Commit();
                }
            }
        }

        public void Remove(AppShutdownRequest request)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    Remove(request, session);
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Deletes within the caller's session and leaves the commit to the caller, which lets
        /// RemoveMany batch its deletions.
        /// </summary>
        public void Remove(AppShutdownRequest request, ISession session)
        {
            session.Delete(request);
        }

        public void RemoveMany(IList<AppShutdownRequest> requests)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // All deletes share one transaction: if any Delete throws, Commit is never
                    // reached and the transaction is disposed uncommitted, so nothing in the batch
                    // is committed.
                    foreach (var request in requests)
                    {
                        Remove(request, session);
                    }
                    transaction.Commit();
                }
            }
        }

        public IList<AppShutdownRequest> GetRecentRequestsByLicenseIds(List<CurrentSessionHeader> usedLicenses)
        {
            IList<AppShutdownRequest> requests = null;
            // The cutoff is now minus 15 minutes, for example 11:45 at 12:00 UTC, and only
            // requests made strictly after it match.
            var recentTime = DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0));

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // UsedLicenseID is matched against the SessionID of each supplied header, so a
                // request is found by the session it refers to.
                requests = session.QueryOver<AppShutdownRequest>()
                            .WhereRestrictionOn(a => a.UsedLicenseID).IsIn(usedLicenses.Select(lu=>lu.SessionID).ToList())
                            .Where(a => a.RequestTimeUTC > recentTime)
                            .List();
            }

            return requests;
        }

        public bool RecentRequestsExistForLicenseIds(List<int> licIds)
        {
            bool requestsExist = false;
            var recentTime = DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0));

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // HQL count of requests whose LicenseInUseID is in licIds and whose time is after
                // the cutoff; the count comes back as a long, and any nonzero value yields true.
                requestsExist = session.CreateQuery(@"select count(a.ID) from AppShutdownRequest a where
                                                a.LicenseInUseID in (:ids) and
                                                a.RequestTimeUTC > :date")
                                                .SetParameterList("ids", licIds)
                                                .SetDateTime("date", recentTime)
                                                .UniqueResult<long>() > 0;
            }

            return requestsExist;
        }

        public void DeleteObsoleteRequests()
        {
            // The lookups use the same 15-minute cutoff, but this one keeps only strictly older
            // rows: at 12:00 a request from 11:44 is deleted, while one from 11:50 stays and still
            // counts as recent.
            var tooOldTime = DateTime.UtcNow.Subtract(new TimeSpan(0, 15, 0));

            var hql = "DELETE FROM " + Tables.JALDEREN_SHUTDOWN_REQUESTS + " WHERE REQUEST_DATE_UTC < :date";

            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Runs as native SQL against the table constant, so rows are deleted in the
                    // database without being loaded as entities.
                    var query = session.CreateSQLQuery(hql);
                    query.SetDateTime("date", tooOldTime);
                    var count = query.ExecuteUpdate();

                    // be noise and write to logs only if something is removed..
                    if (count > 0)
                    {
                        _logger.Info(string.Format("{0} rows were deleted from jalderen_shutdown_requests", count));
                    }
                    
                    // and commit as required
                    transaction.Commit();
                }
            }
        }
    }
} // namespace
