/*
 * Turns an HQL item tree into an NHibernate query and runs it through extension methods on
 * sessions. CreateQuery renders the tree to a statement string for one database type and lets the
 * caller's delegate make the IQuery from that string. It then applies the parameters held by the
 * same query context. The public methods check their arguments, pass the item to a CreateQuery
 * overload that takes the session, and call NHibernate's ExecuteUpdate, UniqueResult or List on
 * the query. GetDatabaseType maps a connection's runtime type to a DatabaseType.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Threading.Tasks;
    using FirebirdSql.Data.FirebirdClient;
    using NHibernate;
    using NHibernate.Transform;
    using Devart.Data.MySql;
    using System.Data.SqlClient;

    #endregion

    public static partial class HqlExtensions
    {
        #region Methods

        private static IQuery CreateQuery(
            IHqlItem hql, 
            Func<string, IQuery> createQuery, 
            DatabaseType databaseType)
        {
            if (hql == null)
            {
                throw new ArgumentNullException(nameof(hql));
            }

            if (createQuery == null)
            {
                throw new ArgumentNullException(nameof(createQuery));
            }

            // A new context is made on each call. The same context goes to Build and later applies
            // the parameters.
            var context = HqlQueryContext.Create(databaseType);
            var statement = HqlQueryBuilder.Build(hql, context);
            // The delegate decides how the query is created from the statement text, so this
            // method does not depend on any session type.
            var query = createQuery.Invoke(statement);
            // Parameters are applied only after the delegate returns, because they are set on the
            // query object it created.
            context.ParametersManager.ApplyParameters(query);
            return query;
        }

        public static async Task<Int32> ExecuteUpdateAsync(
            this ISession session, 
            IHqlEntityUpdate update)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            // Awaits NHibernate's asynchronous update and returns the count it reports.
            var result = await CreateQuery(session, update)
                .ExecuteUpdateAsync();
            return result;
        }

        public static Int32 ExecuteUpdate(
            this ISession session,
            IHqlEntityUpdate update)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            return CreateQuery(session, update).ExecuteUpdate();
        }

        public static Int32 ExecuteUpdate(
            this IStatelessSession session,
            IHqlEntityUpdate update)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (update == null)
            {
                throw new ArgumentNullException(nameof(update));
            }

            return CreateQuery(session, update).ExecuteUpdate();
        }

        public static TResult UniqueResult<TResult>(this ISession session, HqlSelect select)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (select == null)
            {
                throw new ArgumentNullException(nameof(select));
            }

            return CreateQuery(session, select).UniqueResult<TResult>();
        }

        public static IList<TResult> List<TResult>(this ISession session, HqlSelect select)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }

            if (select == null)
            {
                throw new ArgumentNullException(nameof(select));
            }

            return CreateQuery(session, select).List<TResult>();
        }

        private static DatabaseType GetDatabaseType(this IDbConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }

            // Pattern matching on the connection's runtime type: an FbConnection gives Firebird
            // and a Devart MySqlConnection gives MySql.
            switch (connection)
            {
                case FbConnection _:
                    return DatabaseType.Firebird;

                case MySqlConnection _:
                    return DatabaseType.MySql;

                default:
                    // Every other connection type, a SqlConnection included, falls through to
                    // MSSQL, so a new provider is treated as MSSQL unless a case is added above.
                    return DatabaseType.MSSQL;
            }
        }

        #endregion
    }
}
