/*
 * Stores and queries uptime records of license-manager hosts. Add, Update and GetLastRecord work
 * in a session the caller passes and neither begin nor commit a transaction, so the caller owns
 * both. Remove and GetUptimeSessions open their own session for CustomerName. GetUptimeSessions
 * selects records by time window, optionally narrowed by host name or server description.
 */
using BravaTia.Server.DAL.Domain;
using NHibernate;
using BravaTia.LicenseManager.Plugin;
using System.Collections.Generic;
using NHibernate.Criterion;
using System;
using BravaTia.Server.VO;
using System.Linq.Expressions;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    internal class LmUptimeRepository
    {
        #region mebers
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LmUptimeRepository));
        public string CustomerName;
        #endregion

        #region constructor(s)

        public LmUptimeRepository(string custName)
        {
            CustomerName = custName;
        }

        #endregion

        #region methods

        /// <summary>
        /// Only saves within the caller's session; committing is left to the caller.
        /// </summary>
        public void Add(LmUptime lmuptime, ISession session)
        {

            PluginLogger.Instance().DebugFormat(@"Add UP-Time record: Host:{0} , Status:{1}, Dates:{2}-{3}", lmuptime.LmHost.ID, lmuptime.Status, lmuptime.DateFrom, lmuptime.DateTo);
            session.Save(lmuptime);
        }

        public void Update(LmUptime lmuptime, ISession session)
        {
            PluginLogger.Instance().DebugFormat(@"Update UP-Time record: Host:{0} [{4}@{5}], Status:{1}, Dates:{2}-{3}", lmuptime.LmHost.ID, lmuptime.Status, lmuptime.DateFrom, lmuptime.DateTo, lmuptime.LmHost.Port, lmuptime.LmHost.Hostname);
            session.Update(lmuptime);
        }

        public void Remove(LmUptime lmuptime)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Delete(lmuptime);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Returns the host's record with the highest ID, taken as its latest. A failing query is
        /// logged and yields null, just as a host with no records does, so callers cannot tell the
        /// two apart.
        /// </summary>
        internal LmUptime GetLastRecord(LMHost host, ISession session)
        {
            LmUptime lmup = null;
            LmUptime UptimeAlias = null;
            try
            {
                lmup = session.QueryOver<LmUptime>(() => UptimeAlias)
                    .Where(() => UptimeAlias.LmHost == host)
                    .OrderBy(() => UptimeAlias.ID).Desc
                    .Take(1)
                    .SingleOrDefault();

            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(e);

            }

            // Null values are written to the log as the text null and are not dereferenced.
            PluginLogger.Instance().DebugFormat(@"Get Last UP-Time Record for Port@Host:{0}@{1} found uptime record start: {2}, end: {3}", host.Port, host.Hostname, lmup == null ? "null" : lmup.DateFrom.ToString(), lmup == null ? "null" : lmup.DateTo.HasValue ? lmup.DateTo.ToString() : "null");

            return lmup;

        }

        internal IList<LmUptime> GetUptimeSessions(HostDownTimeRequest downRequest)
        {
            IList<LmUptime> sessions = new List<LmUptime>();
            LmUptime lmUptimeAlias = null;
            LMHost lmHostAlias = null;
            LicenseServer licServer = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                var crit = session.QueryOver<LmUptime>(() => lmUptimeAlias)
                    .JoinAlias(() => lmUptimeAlias.LmHost, () => lmHostAlias)
                    .JoinAlias(() => lmHostAlias.LicServer, () => licServer);

                // A null or empty host name or server name leaves that filter out, so with both
                // empty every host on every server is searched.
                if (downRequest.HostName != null && downRequest.HostName != "")
                    crit.Where(() => lmHostAlias.Hostname == downRequest.HostName);

                if (downRequest.ServerName != null && downRequest.ServerName != "")
                    crit.Where(() => licServer.Description == downRequest.ServerName);

              // Where adds to the same query object, so its result need not be reassigned. The two
              // DateTo lambdas given to BuildORLambda describe a record that ended after StartTime
              // and one with no end yet. The DateFrom test needs a start strictly before EndTime:
              // for a window from 10:00 to 11:00, a record starting at 11:00 is excluded and one
              // starting at 10:59 is kept.
              crit.Where(ExpressionExtensions.BuildORLambda<LmUptime>(
                    l => l.DateTo != null &&
                        l.DateTo > downRequest.StartTime,
                    l => l.DateTo == null))
                    .Where(() => lmUptimeAlias.DateFrom < downRequest.EndTime);

                // Results come back with the earliest DateFrom first.
                sessions = crit.OrderBy(l => l.DateFrom).Asc.List();

            }
            return sessions;
        }

        #endregion
    }
}
