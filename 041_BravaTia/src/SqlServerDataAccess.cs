using log4net;
using System;
using System.Data.Common;
using Microsoft.Data.SqlClient;
using System.Reflection;

namespace BravaTia
{
    /// <summary>
    /// SQL Server implementaion of IDataAccess interface.
    /// </summary>
    class SqlServerDataAccess : IDataAccess
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns new SQL connection
        /// <exception cref="Exception">Exception will be thrown if open connection to DB has failed.</exception>
        /// </summary>
        /// <param name="connectionString">SQL connection string.</param>
        /// <returns>New SQL connection.</returns>
        public DbConnection GetConnection(string connectionString)
        {

            // Returns an open connection that the caller must dispose. If Open fails, the
            // connection object is not disposed here.
            SqlConnection connection = null;
            try
            {
                connection = new SqlConnection(connectionString);
                connection.Open();
            }
            catch (Exception ex)
            {
                _logger.DebugFormat("Openning a connection for sql server db has failed");
                // "throw ex" resets the stack trace, so the failure location points here rather
                // than into SqlConnection.Open.
                throw ex;
            }

            return connection;

        }
    }
}
