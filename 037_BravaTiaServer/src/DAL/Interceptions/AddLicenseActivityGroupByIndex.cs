/*
 * Rewrites SQL just before NHibernate prepares it. On MySQL, a statement that selects ulh.HOSTNAME
 * as GroupByField gets a FORCE INDEX hint placed after the used-licenses history table's ulh
 * alias. All other statements pass through unchanged.
 */
using log4net;
using NHibernate;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.DAL.Interceptions
{
    public class AddLicenseActivityGroupByIndex : EmptyInterceptor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AddLicenseActivityGroupByIndex));

        public override SqlString OnPrepareStatement(SqlString sql)
        {
            // DBType is compared as an exact string, so only the value "MySql" turns the rewrite
            // on.
            if (SessionProducer.Instance.DBType == "MySql")
            {
                var newSql = sql;
                if (sql.IndexOfCaseInsensitive("ulh.HOSTNAME AS GroupByField") != -1)
                {
                    newSql = sql.Replace("jalderen_used_licenses_hs as ulh",
                        "jalderen_used_licenses_hs AS ulh  force index (idx_la_groupby_hostname) ");
                }
                // If the alias text is not found, newSql stays equal to sql, and nothing is logged
                // or changed.
                if (newSql != sql)
                {
                    sql = newSql;
                    _logger.DebugFormat("DB: {0}, SQL: {1}",
                        SessionProducer.Instance.DBType, sql);
                }
            }

            return base.OnPrepareStatement(sql);
        }
    }
}
