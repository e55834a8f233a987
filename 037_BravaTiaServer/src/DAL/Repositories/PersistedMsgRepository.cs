/*
 * Stores and reads persisted messages for one customer database through NHibernate, opening a new
 * session and transaction on every call from SessionProducer with the customer name given at
 * construction. GetMessages lists the distinct customer/server/port origins of the stored
 * messages. GetNextMessagesFor pulls the oldest messages for a customer, optionally limited to
 * chosen server/port pairs. Add, Update and Remove write single messages. No session is shared
 * between calls, so entities returned by one call are detached when they are passed back to Update
 * or Remove.
 */
using log4net;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using BravaTia.Server.Utils;

namespace BravaTia.Server.DAL.Repositories
{
    internal class PersistedMsgRepository
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(PersistedMsgRepository));

        /// <summary>
        /// Selects which database SessionProducer opens for every call; GetNextMessagesFor filters
        /// rows by its own customer argument instead.
        /// </summary>
        public string CustomerName;

        public PersistedMsgRepository(string custName)
        {
            this.CustomerName = custName;
        }

        public IList<PersistedMessageOrigin> GetMessages()
        {
            // Stays null: it is only read inside the alias lambdas, which NHibernate parses for
            // the property names CustomerName, LMServer and Port rather than runs.
            PersistedMessageOrigin msgOrigin = null;

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Grouping on all three columns yields one row per distinct origin, e.g. two
                    // messages for (acme, lm1, 27000) and one for (acme, lm2, 27000) give two
                    // rows; AliasToBean copies each grouped column into the property with the same
                    // alias.
                    return session.QueryOver<PersistedMessage>()
                        .SelectList(list => list
                               .SelectGroup(p => p.CustomerName).WithAlias(() => msgOrigin.CustomerName)
                               .SelectGroup(p => p.LMServer).WithAlias(() => msgOrigin.LMServer)
                               .SelectGroup(p => p.Port).WithAlias(() => msgOrigin.Port)
                               )
                        .TransformUsing(Transformers.AliasToBean<PersistedMessageOrigin>())
                        .List<PersistedMessageOrigin>();
                }
            }
        }

        /// <summary>
        /// One server/port pair used to narrow GetNextMessagesFor.
        /// </summary>
        public struct HostPort
        {
            public string Host;
            public int Port;
        }

        public IList<PersistedMessage> GetNextMessagesFor(string customer, IList<HostPort> hosts, int maxMessages)
        {
            IList<PersistedMessage> msgs = new List<PersistedMessage>();

            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    PersistedMessage msgAlias = null;
                    IQueryOver<PersistedMessage, PersistedMessage> query = session.QueryOver<PersistedMessage>(() => msgAlias)
                        .Where(m => m.CustomerName == customer);

                    // With hosts null or empty no server filter is added, and messages from every
                    // server of the customer qualify.
                    if (hosts != null && hosts.Count > 0)
                    {
                        // Builds (LMServer = h1 AND Port = p1) OR (LMServer = h2 AND Port = p2)
                        // and so on, so a message must match both parts of some pair; a server
                        // listed with the wrong port matches nothing.
                        Disjunction or = new Disjunction();
                        foreach (var host in hosts)
                        {
                            Conjunction and = new Conjunction();
                            and.Add(() => msgAlias.LMServer == host.Host);
                            and.Add(() => msgAlias.Port == host.Port);
                            or.Add(and);
                        }
                        query.Where(or);
                    }

                    // Oldest MsgLmLocalTime first, and at most maxMessages rows are returned.
                    msgs = query
                        .OrderBy(m => m.MsgLmLocalTime).Asc
                        .Take(maxMessages).List();
                }
            }

            return msgs;
        }

        public void Add(PersistedMessage msg)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Server names are stored lower-case; a null LMServer throws here before
                    // anything is saved.
                    msg.LMServer = msg.LMServer.ToLower();
                    session.Save(msg);
                    transaction.Commit();
                }
            }
        }

        public void Update(PersistedMessage msg)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    // Failures are logged and swallowed, so callers are not told the update
                    // failed; the uncommitted transaction is rolled back when it is disposed.
                    try
                    {
                        session.Update(msg);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(string.Format("Error updating Persisted msg: {0} -- {1} -- {2}", msg.CustomerName, msg.LMServer, msg.Port), e);
                    }
                }
            }
        }

        public void Remove(PersistedMessage msg, ILog logger)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(this.CustomerName))
            {
                using (var transaction = session.BeginTransaction())
                {
                    try
                    {
                        session.Delete(msg);
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        // Logs through the caller's logger rather than the class logger,
                        // formatting msg with its ToString; the error is not rethrown.
                        logger.ErrorFormatEx($"Error deleting Persisted {msg}", e);
                    }
                }
            }
        }
    }
}
