/*
 * Reads ActiveAgentUser rows from one customer's database: a lookup by user and computer, lists
 * filtered by workstation hostname or by recent heartbeat, and counts. Each list method first
 * builds a detached QueryOver. FetchRelations then adds any eager loads to that query. Only after
 * that is the query bound to a session inside QueryExecutor.Execute, so fetch options must be
 * added before the Execute call.
 */
using System;
using System.Collections.Generic;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class ActiveAgentUsersRepository : RepositoryBase<ActiveAgentUser, int?>
    {   
        public ActiveAgentUsersRepository(string custName, ISession session = null) : base(custName, item => item.ID, session) { }

        /// <summary>
        /// Matches on the user and computer foreign-key values. SingleOrDefault returns null when
        /// no row matches and throws when more than one row matches.
        /// </summary>
        public ActiveAgentUser Get(int userId, int computerId)
        {
            var query = QueryOver.Of<ActiveAgentUser>()
                .Where(Restrictions.Eq(Projections.Property<ActiveAgentUser>(item => item.User.ID), userId))
                .And(Restrictions.Eq(Projections.Property<ActiveAgentUser>(item => item.Computer.ID), computerId));
            return QueryExecutor.Execute(session => query.GetExecutableQueryOver(session).SingleOrDefault());
        }

        public IList<ActiveAgentUser> GetAll(ICollection<string> workstations, bool fetchUser = false, bool fetchComputer = false)
        {
            Computer computer = null;

            // JoinAlias is an inner join, so a row is returned only if its computer's Hostname
            // equals one of the strings in workstations.
            var query = QueryOver.Of<ActiveAgentUser>()
                .JoinAlias(item => item.Computer, () => computer)
                .And(Restrictions.InG(Projections.Property(() => computer.Hostname), workstations));
            FetchRelations(query, fetchUser, fetchComputer);

            return QueryExecutor.Execute(session => query.GetExecutableQueryOver(session).List());
        }

        public IList<ActiveAgentUser> GetActiveUsers(TimeSpan? activeUserPeriod = null, bool fetchUser = false, bool fetchComputer = false) 
        {
            // The cutoff is local midnight today minus the period. With a seven-day period the
            // cutoff is midnight seven days back, and because Gt is strict, a heartbeat exactly at
            // that instant is left out.
            var date = DateTime.Today.Subtract(activeUserPeriod ?? ActiveAgentUserService.ActiveUserPeriod);
            ActiveAgentUser aliasActiveAgentUser = null;

            var query = QueryOver.Of<ActiveAgentUser>(() => aliasActiveAgentUser)
                .Where(Restrictions.Gt(Projections.Property(() => aliasActiveAgentUser.LastHeartbit), date));
            FetchRelations(query, fetchUser, fetchComputer);

            return QueryExecutor.Execute(session => query.GetExecutableQueryOver(session).List());
        }

        public int GetCount()
        {
            return GetCountInternal();
        }

        public int NoOfActiveAgents(TimeSpan? activeUserPeriod = null)
        {
            var seenLastTime = DateTime.Today.Subtract(activeUserPeriod ?? ActiveAgentUserService.ActiveUserPeriod);

            // Counts by RecentProcessActivityDate rather than LastHeartbit, so for the same period
            // this count can differ from GetActiveUsers. Rows with no activity date are excluded.
            return GetCountInternal(item => item.RecentProcessActivityDate != null && item.RecentProcessActivityDate > seenLastTime);
        }

        /// <summary>
        /// Modifies the query it is given in place, and returns nothing.
        /// </summary>
        private static void FetchRelations(QueryOver<ActiveAgentUser, ActiveAgentUser> query, bool fetchUser, bool fetchComputer)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            if (fetchUser)
            {
                query.Fetch(item => item.User).Eager();
            }

            if (fetchComputer)
            {
                query.Fetch(item => item.Computer).Eager();
            }
        }
    }
}
