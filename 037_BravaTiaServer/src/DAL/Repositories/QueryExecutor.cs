/*
 * Runs NHibernate work inside a transaction, either on a session supplied by the caller or on one
 * obtained from a session producer for a named customer. Create picks the mode, and
 * GetCurrentSession turns that choice into a CurrentSession wrapper for each call. The Action
 * overload, ExecuteUpdate and the SQL variant all go through the same pattern as the generic
 * Execute: open the wrapper, begin a transaction, run the delegate, then call CommitIfInternal.
 */
using System;
using NHibernate;
using SeltaNo.DbCore.HqlLayer;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class QueryExecutor
    {
        /// <summary>
        /// External-session mode: SessionProducer and CustomerName stay null.
        /// </summary>
        private QueryExecutor(ISession externalSession)
        {
            if (externalSession == null)
            {
                throw new ArgumentNullException(nameof(externalSession));
            }

            Session = externalSession;
        }

        /// <summary>
        /// Producer mode: Session stays null, which is what GetCurrentSession tests; customerName
        /// is not checked.
        /// </summary>
        private QueryExecutor(ISessionProducer sessionProducer, string customerName)
        {
            if (sessionProducer == null)
            {
                throw new ArgumentNullException(nameof(sessionProducer));
            }

            SessionProducer = sessionProducer;
            CustomerName = customerName;
        }

        private ISession Session { get; }
        private ISessionProducer SessionProducer { get; }
        private string CustomerName { get; }
        
        public int ExecuteUpdate(IHqlEntityUpdate hqlQuery)
        {
            if (hqlQuery == null)
            {
                throw new ArgumentNullException(nameof(hqlQuery));
            }

            return Execute(session => session.ExecuteUpdate(hqlQuery));
        }

        public TResult Execute<TResult>(Func<ISession, TResult> request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (var currentSession = GetCurrentSession())
            {
                using (var transaction = currentSession.BeginTransaction())
                {
                    // If the request throws, CommitIfInternal is skipped, and both using blocks
                    // dispose the transaction and the session wrapper as the exception propagates.
                    TResult result = request(currentSession.Value);
                    transaction.CommitIfInternal();

                    return result;
                }
            }
        }

        public void Execute(Action<ISession> request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            using (var currentSession = GetCurrentSession())
            {
                using (var transaction = currentSession.BeginTransaction())
                {
                    request(currentSession.Value);
                    transaction.CommitIfInternal();
                }
            }
        }

        public int Execute(string sqlQuery)
        {
            if (sqlQuery == null)
            {
                throw new ArgumentNullException(nameof(sqlQuery));
            }

            // Runs the text as native SQL and returns the affected row count.
            return Execute(session => session.CreateSQLQuery(sqlQuery).ExecuteUpdate());
        }

        public CurrentSession GetCurrentSession()
        {
            // Each call builds a wrapper from whichever of Session or SessionProducer was set at
            // construction.
            return Session == null
                ? CurrentSession.Create(SessionProducer, CustomerName)
                : CurrentSession.Create(Session);
        }

        public static QueryExecutor Create(ISession externalSession)
        {
            return new QueryExecutor(externalSession);
        }
        
        public static QueryExecutor Create(ISessionProducer sessionProducer, string customerName)
        {
            return new QueryExecutor(sessionProducer, customerName);
        }
    }
}
