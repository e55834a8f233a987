/*
 * Stores and queries per-session idle intervals in a customer's database through NHibernate. Add
 * and the one-argument GetSessionIdleTimes open their own session for CustomerName. Update and
 * TrimIdleTimeEnd run bulk HQL updates through PerformOperation. DeleteIdleTimesForSession and the
 * two-argument GetSessionIdleTimes work inside a session the caller supplies. The remaining
 * methods only compute over lists already loaded, such as the result of GetSessionIdleTimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;
using NHibernate.SqlCommand;
using NHibernate.Type;
using BravaTia.Server.DAL.Domain;
using SeltaNo.DbCore.HqlLayer;

namespace BravaTia.Server.DAL.Repositories
{
    public class SessionIdleTimeRepository : RepositoryBase<SessionIdleTime, int?>
    {
        public SessionIdleTimeRepository(string custName):base(custName, item => item.ID )
        {
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(SessionIdleTimeRepository));
        
        public void Add(SessionIdleTime sessionIdleTime)
        {
            // The insert gets its own session and transaction, committed right after Save, so it
            // does not join any caller's unit of work.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    session.Save(sessionIdleTime);
                    tx.Commit();
                }
            }
            
        }

        public void Update(int sessionIdleTimeId, DateTime endIdleTime)
        {
            var table = Hql.Table<SessionIdleTime>();
            // Changes only EndIdleUtc, and only on the row whose ID matches; if no row matches,
            // nothing is updated.
            var query = (HqlUpdate<SessionIdleTime>)Hql.Update(table, table.Column(item => item.ID).EqualTo(sessionIdleTimeId)).Set(item => item.EndIdleUtc, endIdleTime);
            PerformOperation(session => session.ExecuteUpdate(query));
        }

        public void TrimIdleTimeEnd(int sessionId, DateTime sessionEndTime)
        {
            try
            {
                var table = Hql.Table<SessionIdleTime>();
                var endIdleCol = table.Column<DateTime>(item => item.EndIdleUtc);
                var startIdleCol = table.Column<DateTime>(item => item.StartIdleUtc);
                var endTime = Hql.Value(sessionEndTime);
                // The new end is the later of sessionEndTime and the row's own start, so trimming
                // never ends a record before it starts. For example, with an idle period of
                // 10:00–10:30, a session end of 10:20 gives 10:20, while 09:50 gives 10:00.
                var trimToTime = Hql.If(endTime.GreaterOrEqual(startIdleCol), endTime, startIdleCol);
                // Only this session's rows whose end lies past that bound are touched, so rows
                // already ending earlier keep their value.
                var cnd = table.Column(item => item.UsedLicenseID).EqualTo(sessionId) & endIdleCol.GreaterThan(trimToTime);
                var query = (HqlUpdate<SessionIdleTime>)Hql.Update(table, cnd).Set(endIdleCol, trimToTime);
                var updatedCount = PerformOperation(session => session.ExecuteUpdate(query));
                if(updatedCount>0)
                    _logger.Debug(
                            string.Format("Trimmed endIdleTime of {0} idle records to {1}. Session id: {2}", updatedCount,
                                sessionEndTime, sessionId));
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so callers never see an exception from
                // trimming.
                _logger.Error(string.Format("Error in TrimIdleTimeEnd sessionId:{0}, sessionEnd:{1} ", sessionId, sessionEndTime), ex);
            }
        }

        public void DeleteIdleTimesForSession(ISession session, LicenseInUseHS currentSession)
        {
            SessionIdleTime sessionAlias = null;
            var query = session.QueryOver(() => sessionAlias);
            query.Where(() => sessionAlias.UsedLicenseID == currentSession.ID);
            var list = query.List();
            
            if ( list != null && list.Count > 0)
            {
                foreach (var item in list)
                {
                    // Rows are deleted one by one in the caller's session with no commit here, so
                    // the caller's transaction decides when the deletes take effect.
                    session.Delete(item);
                }
            }
        }

        public IList<SessionIdleTime> GetOverlappingSessions(IList<SessionIdleTime> idleSessionsOfUsage,
            DateTime idleStartTimeUTC)
        {
            // Start is inclusive and end exclusive: a 10:00–10:30 record matches 10:00 and 10:29
            // but not 10:30.
            return idleSessionsOfUsage.Where(s => idleStartTimeUTC >= s.StartIdleUtc && idleStartTimeUTC < s.EndIdleUtc )
                .ToList();
        }

        public DateTime? GetLatestStartTime(IList<SessionIdleTime> idleTimes)
        {
            DateTime? lastStart = null;
            // An empty list returns null instead of letting Max throw.
            if (idleTimes.Count > 0)
            {
                lastStart = idleTimes.Max(s => s.StartIdleUtc);
            }
            return lastStart;
        }

        public IList<SessionIdleTime> GetSessionIdleTimes(int sessionID, bool useOrderBy = false)
        {
            IList<SessionIdleTime> sessionIdleTimes = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                sessionIdleTimes = GetSessionIdleTimes(sessionID, session, useOrderBy);
            }
            return sessionIdleTimes;
        }

        public IList<SessionIdleTime> GetSessionIdleTimes(int sessionID, ISession nhSession, bool useOrderBy = false)
        {
            // sessionID is bound as a parameter against HISTORY_SESSION_ID. Only the ascending
            // START_IDLE_UTC ordering is concatenated into the SQL, and only when useOrderBy is
            // set.
            return nhSession.CreateSQLQuery("select * from " + Tables.JALDEREN_SESSION_IDLE_TIMES + " where HISTORY_SESSION_ID = :session_id" + (useOrderBy ? " order by START_IDLE_UTC":""))
                .AddEntity(typeof(SessionIdleTime))
                .SetInt64("session_id", sessionID)
                .List<SessionIdleTime>();
        }

        public double GetTotalSessionIdleTime(IList<SessionIdleTime> idleSessionsOfUsage)
        {
            // Adds each record's length in seconds; records of 10:00–10:05 and 11:00:00–11:00:30
            // give 330, and an empty list gives 0.
            return idleSessionsOfUsage.Sum(s => (s.EndIdleUtc - s.StartIdleUtc).TotalSeconds);
        }
    }
}
