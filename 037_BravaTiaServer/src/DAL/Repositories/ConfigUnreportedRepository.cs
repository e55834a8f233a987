/*
 * Persists ConfigUnreported rows for one customer over NHibernate. Each parameterless method opens
 * its own session for CustomerName, and the write methods also open and commit a transaction. The
 * overloads that take an ISession do the same work inside a caller's session and do not commit, so
 * several operations can share one transaction. Entities come back after their session is
 * disposed, so they are detached.
 */
using System.Collections.Generic;
using System.Linq;
using NHibernate.Criterion;

using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories
{
	public class ConfigUnreportedRepository : IConfigUnreportedRepository
	{
        public string CustomerName;

        public ConfigUnreportedRepository(string custName)
        {
            CustomerName = custName;
        }

		public IList<ConfigUnreported> GetAll()
		{
            IList<ConfigUnreported> result = null;

            // The session exists only for this call, so the returned entities are no longer
            // attached to any session.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				result = GetAll(session);
			}

			return result;
		}

        public IList<ConfigUnreported> GetAll(NHibernate.ISession session)
        {
            string hql = "from ConfigUnreported cu";
            return session.CreateQuery(hql).List<ConfigUnreported>();
        }

        public void RemoveAll()
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					// The bulk delete runs inside the transaction, so the rows are gone only once
					// Commit succeeds.
					RemoveAll(session);                    
					transaction.Commit();

				}
			}
		}

        /// <summary>
        /// The HQL bulk delete removes every ConfigUnreported row in a single statement without
        /// loading the entities, so objects already held in the session are not updated. The
        /// affected-row count is not used.
        /// </summary>
        public void RemoveAll(NHibernate.ISession session)
        {
            var query = session.CreateQuery("delete ConfigUnreported");
            var result = query.ExecuteUpdate();
        }

		public ConfigUnreported GetById(int confID)
		{
			ConfigUnreported result = null;

			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				// session.Get returns null when no row has this id, and that null is passed back
				// to the caller.
				result = session.Get<ConfigUnreported>(confID);
			}

			return result;
		}

		public void Add(ConfigUnreported configUnreported)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					Add(configUnreported, session);					
					transaction.Commit();
				}
			}
		}

        /// <summary>
        /// Only registers the entity with the caller's session. The insert becomes permanent only
        /// when the caller commits.
        /// </summary>
        public void Add(ConfigUnreported configUnreported, NHibernate.ISession session)
        {
            session.Save(configUnreported);
        }

		public void Update(ConfigUnreported configUnreported)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					session.Update(configUnreported);
					transaction.Commit();
				}
			}
		}

		public void Remove(ConfigUnreported configUnreported)
		{
			using (var session = SessionProducer.Instance.OpenSession(CustomerName))
			{
				using (var transaction = session.BeginTransaction())
				{
					session.Delete(configUnreported);
					transaction.Commit();
				}
			}
		}
	}
}
