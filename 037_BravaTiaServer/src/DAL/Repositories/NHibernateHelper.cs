namespace BravaTia.Server.DAL.Repositories
{
    public static class NHibernateHelper
    {
        /// <summary>
        /// Values of the db_type setting, as SessionProducer.DBType gives them.
        /// </summary>
        public static class DBType
        {
            /// <summary>
            /// Compared as exact text. The Settings default for db_type, "Firebird", equals this
            /// value.
            /// </summary>
            public const string Firebird = "Firebird";
            public const string SQLEXPRESS = "SQLEXPRESS";
            public const string SqlServer_WinAuth = "SqlServer_WinAuth";
            public const string SqlServer_SQLServerAuth = "SqlServer_SQLServerAuth";
            public const string Oracle = "Oracle";
            public const string MySql = "MySql";
        }
    }
}
