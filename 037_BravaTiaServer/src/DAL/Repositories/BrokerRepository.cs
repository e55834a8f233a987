/*
 * Reads and writes Broker rows for one customer. Each method opens its own session for
 * CustomerName, and each write also opens its own transaction. Contains and ExistsByHost match
 * host names case-insensitively, while RemoveByHost deletes by host with plain SQL. ExistsByHost
 * also requires an OK state and a recent status, so it tells whether a broker is currently
 * reporting, not merely whether it is recorded.
 */
using System;
using System.Diagnostics;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using System.Collections.Generic;
using NHibernate.Criterion;
using BravaTia.Server.Enums;
using System.Net.Sockets;
using System.Linq;
using log4net;

namespace BravaTia.Server.DAL.Repositories
{
    public class BrokerRepository
    {
        #region members
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BrokerRepository));

        public string CustomerName;
        #endregion

        #region constructor(s)
        public BrokerRepository(string custName)
        {
            CustomerName = custName;
        }

        #endregion

        #region methods

        public void Add(Broker broker)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Save(broker);

                transaction.Commit();
            }
        }

        /// <summary>
        /// Replaces the caller's list reference with a new list of every broker. No filter is
        /// applied, so the alias serves only as a placeholder.
        /// </summary>
        public void GetBrokerList(ref IList<Broker> brokers)
        {
            Broker brokerAlias = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                brokers = session.QueryOver<Broker>(() => brokerAlias).List();
            }
        }

        public void Update(Broker broker)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                session.Update(broker);

                transaction.Commit();
            }
        }

        public bool RemoveByHost(string hostname)
        {
            bool bDeleted = false;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (var transaction = session.BeginTransaction())
            {
                // The table name is concatenated from a constant, while the host name is bound as
                // a parameter.
                var qry = "delete from " + Tables.JALDEREN_BROKERS + " where HOSTNAME=:host";
                var query = session.CreateSQLQuery(qry);
                query.SetString("host", hostname);
                int delRes = query.ExecuteUpdate();
                // The result is true when at least one row was deleted. A count above one still
                // counts as deleted, only with a warning. The transaction commits in every branch.
                if (delRes == 1)
                {
                    _logger.Debug("Broker on " + hostname + " deleted");
                    bDeleted = true;
                }
                else if (delRes == 0)
                    _logger.Warn("Broker on " + hostname + " was not deleted !!! ");
                else
                {
                    _logger.Warn(delRes + "(!!!) Brokers were deleted from " + hostname + "! Why ?! ");
                    bDeleted = true;
                }
                transaction.Commit();
            }
            return bDeleted;
        }

        /// <summary>
        /// Looks up the broker's host name case-insensitively. On a match it copies the stored ID
        /// onto the given broker, so that a following Update targets the existing row.
        /// </summary>
        internal bool Contains(Broker broker)
        {
            bool bRes = false;
            Broker brokerAlias = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                Broker dbBroker = session.QueryOver<Broker>(() => brokerAlias).WhereRestrictionOn(() => brokerAlias.Hostname).IsInsensitiveLike(broker.Hostname).SingleOrDefault() as Broker;
                if (dbBroker != null)
                {
                    broker.ID = dbBroker.ID;
                    bRes = true;
                }
            }

            return bRes;
        }

        internal bool ExistsByHost(string hostname)
        {
            bool bExists = false;
            Broker brokerAlias = null;
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // A broker counts only if its state equals BrokerState.OK as text and its last
                // status time is within two minutes of the current UTC time. A status from 90
                // seconds ago passes; one from three minutes ago does not.
                bExists = session.QueryOver<Broker>(() => brokerAlias).WhereRestrictionOn(() => brokerAlias.Hostname).IsInsensitiveLike(hostname).And(() => brokerAlias.State == BrokerState.OK.ToString()).And(() => brokerAlias.LatestStatusDatetime > DateTime.UtcNow.AddMinutes(-2)).RowCount() > 0;
            }
            return bExists;
        }

        #endregion

    }
}
