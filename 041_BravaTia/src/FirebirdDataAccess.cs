/*
 * Opens a Firebird connection from a connection string and returns it already open. A failure in
 * construction or Open is logged rather than thrown. The partly built connection is then closed,
 * disposed and null is returned, so callers must check for null and dispose an open connection
 * themselves.
 */
using System;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;
using log4net;

namespace BravaTia
{
    class FirebirdDataAccess :IDataAccess
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public System.Data.Common.DbConnection GetConnection(string connectionString)
        {
            FbConnection conn = null;
            try
            {
                conn = new FbConnection(connectionString);
                conn.Open();
            }
            catch (Exception ex)
            {
                _logger.Error("Openning a connection for Firebird db has failed", ex);
                // The connection is null here when construction itself failed.
                if(conn != null)
                {
                    conn.Close();
                    conn.Dispose();
                    conn = null;
                }
            }

            return conn;
        }
    }
}
