namespace BravaTia
{
    /// <summary>
    /// Firebird credentials; the server, port and login fields come from the base class, and only
    /// the file path and the two flags are added here.
    /// </summary>
    public class FirebirdconnecionCredentials : AbstConnectionCredentials
    {
        public string FBPath { get; set; }
        public bool ServerType { get; set; }
        public bool Pooling { get; set; }
    }

    // Credentials is the container for all the informations we need to connect the database
    public abstract class AbstConnectionCredentials
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public string Port { get; set; }
    }

    // MySqlConnectionCredentials is a credential class that inherits from AbstConnectionCredentials.
    public class MySqlConnectionCredentials : AbstConnectionCredentials
    {
        /// <summary>
        /// The database name is added on top of the shared server, port and login fields.
        /// </summary>
        public string DBName { get; set; }
    }

    public class OracleConnectionCredentials : AbstConnectionCredentials
    {
        /// <summary>
        /// Oracle identifies the target by instance rather than by database name.
        /// </summary>
        public string DBInstance { get; set; }
    }

    public class SqlServerConnectionCredentials : AbstConnectionCredentials
    {
        public string DBName { get; set; }
    }

    public class SqlServerWinConnectionCredentials : AbstConnectionCredentials
    {
        /// <summary>
        /// Same shape as the SQL Server credentials; only the distinct type separates the two
        /// cases.
        /// </summary>
        public string DBName { get; set; }
    }
}
