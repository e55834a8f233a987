/*
 * Reads, adds, updates and deletes ConfigDontSave rows for one customer. Each method without an
 * ISession opens its own session through SessionProducer.Instance.OpenSession(CustomerName), and
 * its writes run in a transaction that it commits. Each overload that takes an ISession works in
 * the caller's session and starts no transaction, so the caller must commit.
 */
using System.Collections.Generic;
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;


namespace BravaTia.Server.DAL.Repositories
{
    public class ConfigDontSaveRepository : IConfigDontSaveRepository
    {
        /// <summary>
        /// The customer whose database every session opened here connects to.
        /// </summary>
        public string CustomerName;

        public ConfigDontSaveRepository(string custName)
        {
            CustomerName = custName;
        }

        public IList<ConfigDontSave> GetAll()
        {
            IList<ConfigDontSave> dontSaveConfigs = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                dontSaveConfigs = this.GetAll(session);
            }
            return dontSaveConfigs;
        }

        /// <summary>
        /// Loads every ConfigDontSave row, with no filter or ordering.
        /// </summary>
        public IList<ConfigDontSave> GetAll(ISession session)
        {
            string queryString = @"from ConfigDontSave c";
            return session.CreateQuery(queryString).List<ConfigDontSave>();
        }

        public void RemoveAll()
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction t = session.BeginTransaction())
                {
                    this.RemoveAll(session);
                    t.Commit();
                }
            }
        }

        public void RemoveAll(ISession session)
        {
            // An HQL bulk delete runs directly in the database without loading the entities, so
            // objects already loaded in a session are not updated by it.
            session.CreateQuery("delete ConfigDontSave").ExecuteUpdate();
        }

        public ConfigDontSave GetById(int? confDontSaveID)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // A null id throws InvalidOperationException at .Value; an id with no row returns
                // null.
                return session.Get<ConfigDontSave>(confDontSaveID.Value);
            }
        }

        public void Add(ConfigDontSave configDontSave)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction t = session.BeginTransaction())
                {
                    this.Add(configDontSave, session);
                    t.Commit();
                }
            }
        }

        public void Add(ConfigDontSave configDontSave, ISession session)
        {
            session.Save(configDontSave);
        }

        public void Update(ConfigDontSave configDontSave)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction t = session.BeginTransaction())
                {
                    // Update reattaches an object, possibly one loaded in another session, to this
                    // new session, so its changes are written on commit.
                    session.Update(configDontSave);
                    t.Commit();
                }
            }
        }

        public void Remove(ConfigDontSave configDontSave)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (ITransaction t = session.BeginTransaction())
                {
                    // Delete takes the object itself, not its id, and the row is removed when the
                    // transaction commits.
                    session.Delete(configDontSave);
                    t.Commit();
                }
            }
        }
    }
}
