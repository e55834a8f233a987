/*
 * Sets up Fluent NHibernate for Oracle with the managed Oracle data client driver. The protected
 * constructor makes callers go through Oracle9 or Oracle10, and each returns a new configuration
 * with its dialect set.
 */
using NHibernate.Dialect;
using NHibernate.Driver;

namespace FluentNHibernate.Cfg.Db
{
    public class OracleDataClientConfiguration : PersistenceConfiguration<OracleDataClientConfiguration, OracleConnectionStringBuilder>
    {
        protected OracleDataClientConfiguration()
        {
            Driver<OracleManagedDataClientDriver>();
        }

        public static OracleDataClientConfiguration Oracle9
        {
            // Each read builds a new instance, so changes to one result do not leak into another.
            get { return new OracleDataClientConfiguration().Dialect<Oracle9iDialect>(); }
        }

        public static OracleDataClientConfiguration Oracle10
        {
            get { return new OracleDataClientConfiguration().Dialect<Oracle10gDialect>(); }
        }
    }
}
