using Devart.Data.MySql;
using log4net;
using System;
using System.Data.Common;
using System.Reflection;

namespace BravaTia
{
    /// <summary>
    /// MySQL implementaion of IDataAccess interface.
    /// </summary>
    class MySqlDataAccess : IDataAccess
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);





        /// <summary>
        /// Returns new MySql connection
        /// <exception cref="Exception">Exception will be thrown if open connection to DB has failed.</exception>
        /// </summary>
        /// <param name="connectionString">MySql connection string.</param>
        /// <returns>New MySql connection.</returns>
        public DbConnection GetConnection(string connectionString)
        {
            // The connection is returned already open; the caller owns it and must dispose it.
            // Open throws on a bad connection string or an unreachable server.
            DbConnection connection = (MySqlConnection)new MySqlConnection(connectionString);
            connection.Open();
            return connection;

        }
    }
}
