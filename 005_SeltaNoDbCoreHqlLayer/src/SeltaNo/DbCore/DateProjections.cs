using NHibernate;
using NHibernate.Criterion;
using NHibernate.Dialect.Function;

namespace SeltaNo.DbCore
{
    public static class DateProjections
    {
        /// <summary>
        /// Whole datePart units (e.g. "second") from start to end. dbType is the server's db_type setting:
        /// MySql has TIMESTAMPDIFF, SQL Server and Firebird DATEDIFF.
        /// </summary>
        public static IProjection DateDiff(string datePart, IProjection start, IProjection end, string dbType)
        {
            var template = dbType == "MySql"
                ? "TIMESTAMPDIFF(" + datePart + ", ?1, ?2)"
                : "DATEDIFF(" + datePart + ", ?1, ?2)";
            return Projections.SqlFunction(new SQLFunctionTemplate(NHibernateUtil.Int32, template), NHibernateUtil.Int32, start, end);
        }
    }
}
