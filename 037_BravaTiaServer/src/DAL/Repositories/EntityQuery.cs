/*
 * Base for query objects: a subclass supplies the session work in ExecuteInternal, and Execute
 * hands it to the QueryExecutor, which provides the session and returns its result.
 */
using System;
using NHibernate;

namespace BravaTia.Server.DAL.Repositories
{
    public abstract class EntityQuery<TResult>
    {
        private QueryExecutor QueryExecutor { get; }

        /// <summary>
        /// Receives the session from QueryExecutor, so implementations must not open their own.
        /// </summary>
        protected abstract TResult ExecuteInternal(ISession session);

        protected EntityQuery(QueryExecutor queryExecutor)
        {
            if (queryExecutor == null)
            {
                throw new ArgumentNullException(nameof(queryExecutor));
            }
            QueryExecutor = queryExecutor;
        }
        public TResult Execute()
        {
            return QueryExecutor.Execute(ExecuteInternal);
        }
    }
}
