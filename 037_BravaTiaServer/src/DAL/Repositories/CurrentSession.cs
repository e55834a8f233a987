/*
 * Wraps an NHibernate session and records whether this wrapper owns it, so code can work with
 * either a caller's session or one it opens itself, and dispose only what it created.
 * BeginTransaction follows the same rule: it joins an active transaction or starts and owns a new
 * one. ActiveTransaction commits, rolls back and disposes only a transaction it owns, so an outer
 * transaction stays with its owner.
 */
using System;
using System.Data.Common;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed class CurrentSession : IDisposable
    {
        /// <summary>
        /// Disposing the result leaves the external session open.
        /// </summary>
        public static CurrentSession Create(ISession externalSession) =>
            new CurrentSession(externalSession);

        public static CurrentSession Create(ISessionProducer sessionProducer, string customerName)
        {
            if (sessionProducer == null) throw new ArgumentNullException(nameof(sessionProducer));
            var internalSession = sessionProducer.OpenSession(customerName);

            return new CurrentSession(internalSession, internalSession);
        }

        private CurrentSession(ISession session, ISession disposable = null)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));

            Value = session;
            Disposable = disposable;
        }

        private ISession Disposable { get; }
        public ISession Value { get; }

        public ActiveTransaction BeginTransaction()
        {
            // An already active transaction is reused and not owned; e.g. nested repository calls
            // inside a caller's transaction commit only once, at the outer level.
            ITransaction InternalTransaction() => Value.Transaction.IsActive ? null : Value.BeginTransaction();
            var disposable = InternalTransaction();
            
            return new ActiveTransaction(disposable ?? Value.Transaction, disposable);
        }
        
        public void Dispose() => Disposable?.Dispose();

        public sealed class ActiveTransaction : IDisposable
        {
            public ActiveTransaction(ITransaction active, ITransaction disposable = null)
            {
                if (active == null) throw new ArgumentException(nameof(active));

                Value = active;
                Disposable = disposable;
            }

            private ITransaction Disposable { get; }
            public ITransaction Value { get; }

            public void Enlist(DbCommand command) => Value.Enlist(command);
            
            /// <summary>
            /// Returns true only when this wrapper owned the transaction and committed it.
            /// </summary>
            public bool CommitIfInternal()
            {
                Disposable?.Commit();
                return Disposable != null;
            }

            public bool RollbackIfInternal()
            {
                Disposable?.Rollback();
                return Disposable != null;
            }

            public void Dispose() => Disposable?.Dispose();
        }
    }
}
