/*
 * On MySQL, appends a USE INDEX hint after the this_ alias of the used-licenses history table and
 * logs the rewritten SQL at debug level. On other database types the SQL passes through untouched.
 */
using log4net;
using NHibernate;
using NHibernate.SqlCommand;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.DAL.Interceptions
{
    /// <summary>
    /// Interceptor that adds a MySQL index hint to every statement that reads jalderen_used_licenses_hs
    /// under the criteria alias this_.
    /// </summary>
    public class AddUseIndexHS2 : EmptyInterceptor
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AddUseIndexHS2));

        public override SqlString OnPrepareStatement(SqlString sql)
        {
            if (SessionProducer.Instance.DBType == "MySql") {
                var newSql = sql.Replace("jalderen_used_licenses_hs this_", "jalderen_used_licenses_hs this_  use index (idx_used_lic_HS_2) ");
                // Any MySQL statement that lacks this exact text is logged as an error, including
                // statements that never touch this table. Such a statement still runs, just
                // without the hint.
                if (newSql == sql) {
                    _logger.ErrorFormat("hint was not added to sql query: {0}", sql);
                } else {
                    sql = newSql;
                    _logger.DebugFormat("DB: {0}, SQL: {1}",
                        SessionProducer.Instance.DBType, sql);
                }
            }
            
            return base.OnPrepareStatement(sql);
        }
    }
}
