/*
 * Adapts stateful and stateless sessions to the shared three-argument CreateQuery. Each overload
 * passes the session's own CreateQuery method as the query factory, along with the database type
 * of its connection.
 */
namespace SeltaNo.DbCore.HqlLayer
{
    using NHibernate;

    public static partial class HqlExtensions
    {
        /// <summary>
        /// The dialect comes from the session's connection.
        /// </summary>
        private static IQuery CreateQuery(ISession session, IHqlItem hql)
        {
            return CreateQuery(hql, session.CreateQuery, session.Connection.GetDatabaseType());
        }

        /// <summary>
        /// Counterpart for IStatelessSession, so HQL nodes run the same way without a session
        /// cache.
        /// </summary>
        private static IQuery CreateQuery(IStatelessSession session, IHqlItem hql)
        {
            return CreateQuery(hql, session.CreateQuery, session.Connection.GetDatabaseType());
        }
    }
}
