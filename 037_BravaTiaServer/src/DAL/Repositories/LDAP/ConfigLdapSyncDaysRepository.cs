/*
 * Persists LDAP sync-day records in one customer's database. Each call opens its own session from
 * SessionProducer keyed by CustomerName, wraps a single save or update in a transaction, and
 * commits before the session is disposed.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using DomainModel = BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.DAL.Repositories.LDAP
{
    internal class ConfigLdapSyncDaysRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ConfigLdapSyncDefRepository));

        /// <summary>
        /// Customer name used in DB connection string
        /// </summary>
        public string CustomerName;

        public ConfigLdapSyncDaysRepository(string custName)
        {
            CustomerName = custName;
        }

        /// <summary>
        /// Add new LDAP sync day
        /// </summary>
        /// <param name="syncDay"></param>
        public void Add(ConfigLdapSyncDays syncDay)
        {
            // Because the session lives only for this call, the entity is detached afterwards, and
            // if Commit is not reached the undisposed transaction is rolled back on dispose.
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    session.Save(syncDay);
                    tx.Commit();
                }
            }
        }

        /// <summary>
        ///Update LDAP sync day
        /// </summary>
        /// <param name="syncDay"></param>
        internal void Update(ConfigLdapSyncDays syncDay)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                using (var tx = session.BeginTransaction())
                {
                    // Update attaches the passed instance to this fresh session, so syncDay must
                    // carry the identifier of an existing row.
                    session.Update(syncDay);
                    tx.Commit();
                }
            }
        }
    }
}
