/*
 * Builds and runs a filtered NHibernate query for AgentProcess rows, configured through chained
 * With and Append calls that each set state and return the same instance. Execute turns that state
 * into one criterion through BuildFilter. It then hands a session callback to the injected
 * executor, which supplies the session. Inside the callback the main query and the optional
 * eager-fetch queries for Products and OverUsedProducts are queued as futures and sent together
 * when the result list is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class AgentProcessByAttributesQuery
    {
        /// <summary>
        /// The executor receives a function of a session and returns that function's list; opening,
        /// owning and closing the session is left to the executor.
        /// </summary>
        public AgentProcessByAttributesQuery(
            Func<Func<ISession, IList<AgentProcess>>, IList<AgentProcess>> executor)
        {
            if (executor == null) throw new ArgumentNullException(nameof(executor));
            Executor = executor;
        }

        /// <summary>
        /// Each entry is one process alternative; BuildFilter ORs the entries together in the order
        /// they were appended.
        /// </summary>
        private IList<ProcessFilter> Processes { get; } = new List<ProcessFilter>();
        private Func<Func<ISession, IList<AgentProcess>>, IList<AgentProcess>> Executor { get; }

        /// <summary>
        /// Null or empty leaves the workstation out of the filter.
        /// </summary>
        private string Workstation { get; set; }
        public AgentProcessByAttributesQuery WithWorkstation(string value)
        {
            Workstation = value;
            return this;
        }

        /// <summary>
        /// Null until WithUserId is called; once set it cannot be cleared, because the setter only
        /// takes a non-null int.
        /// </summary>
        private int? UserId { get; set; }
        public AgentProcessByAttributesQuery WithUserId(int value)
        {
            UserId = value;
            return this;
        }

        /// <summary>
        /// When both ID and name are given, both must match, e.g. (5, "notepad") gives ProcessID =
        /// 5 AND ProcessName = notepad ignoring case; with both null the entry adds no condition.
        /// </summary>
        public AgentProcessByAttributesQuery AppendWithProcess(int? processId, string processName = null)
        {
            var filter = new ProcessFilter(processId, processName);
            Processes.Add(filter);

            return this;
        }
        public AgentProcessByAttributesQuery AppendWithProcess(string processName) => 
            AppendWithProcess(null, processName);

        /// <summary>
        /// When true, Execute queues an extra query that eagerly loads each result's Products
        /// collection.
        /// </summary>
        private bool FetchProducts { get; set; }
        public AgentProcessByAttributesQuery WithFetchProducts(bool value)
        {
            FetchProducts = value;
            return this;
        }
        
        private bool FetchOverusedProducts { get; set; }
        public AgentProcessByAttributesQuery WithFetchOverusedProducts(bool value)
        {
            FetchOverusedProducts = value;
            return this;
        }

        /// <summary>
        /// ANDs the set attributes, then ANDs the OR group of process alternatives at the end; e.g.
        /// workstation "WS1", process 5 and process "notepad" give Workstation = 'WS1' AND
        /// (ProcessID = 5 OR ProcessName = 'notepad' ignoring case). Returns null when nothing is
        /// set.
        /// </summary>
        private ICriterion BuildFilter()
        {
            // Starts the chain with the first criterion instead of ANDing it with null.
            ICriterion Append(ICriterion current, ICriterion item) =>
                current == null ? item : Restrictions.And(current, item);

            ICriterion filter = null;

            if (!string.IsNullOrEmpty(Workstation)) {
                filter = Append(
                    filter,
                    Restrictions.Eq(Projections.Property<AgentProcess>(item => item.Workstation), Workstation));
            }
                
            if (UserId.HasValue) {
                var user = Projections.Property<AgentProcess>(item => item.ProcessUser.ID);
                filter = Append(filter, Restrictions.Eq(user, UserId));
            }

            var processId = Projections.Property<AgentProcess>(item => item.ProcessID);
            var processName = Projections.Property<AgentProcess>(item => item.ProcessName);
            ICriterion processFilter = null;

            foreach (var process in Processes) {
                ICriterion processCriteria = null;

                if (process.ProcessId.HasValue) {
                    processCriteria = Restrictions.Eq(processId, process.ProcessId);
                }
                    
                if (process.ProcessName != null) {
                    var nameCriteria = Restrictions.Eq(processName, process.ProcessName).IgnoreCase();
                    processCriteria = processCriteria == null
                        ? (ICriterion) nameCriteria
                        : Restrictions.And(processCriteria, nameCriteria);
                }

                // Entries whose ID and name are both null are skipped, so they neither widen nor
                // narrow the OR group.
                if (processCriteria != null) {
                    processFilter = processFilter == null
                        ? processCriteria
                        : Restrictions.Or(processFilter, processCriteria);
                }
            }
                
            if (processFilter != null) {
                filter = Append(filter, processFilter);
            }

            return filter;
        }
        /// <summary>
        /// The filter is built once, before the session callback, so every query made inside the
        /// callback shares the same criterion.
        /// </summary>
        public IList<AgentProcess> Execute()
        {
            var filter = BuildFilter();

            // An empty Conjunction matches every row, so with no attributes set all AgentProcess
            // rows come back. A fresh executable query is built on each call because each future
            // needs its own query object.
            IQueryOver<AgentProcess, AgentProcess> Query(ISession session) =>
                QueryOver.Of<AgentProcess>()
                    .Where(filter ?? Restrictions.Conjunction())
                    .GetExecutableQueryOver(session);

            return Executor(
                session => {
                    // Futures are only queued here; the database is queried when ToList runs,
                    // which sends all queued queries in one batch. The fetch queries' own results
                    // are dropped; they only fill the collections on the entities the session
                    // already holds from the main query.
                    var result = Query(session).Future();

                    if (FetchProducts) {
                        Query(session)
                            .Fetch(item => item.Products)
                            .Eager()
                            .Future();
                    }

                    if (FetchOverusedProducts) {
                        Query(session)
                            .Fetch(item => item.OverUsedProducts)
                            .Eager()
                            .Future();
                    }

                    return result.ToList();
                });
        }
        
        /// <summary>
        /// Holds one ID and name pair; a null member means that attribute is not matched.
        /// </summary>
        private struct ProcessFilter
        {
            public ProcessFilter(int? processId, string processName)
            {
                ProcessId = processId;
                ProcessName = processName;
            }

            public int? ProcessId { get; set; }
            public string ProcessName { get; set; }
        }
    }
}
