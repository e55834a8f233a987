/*
 * Opens the configuration file at a given path, looks up one named connection string and extracts
 * its server and database names by case-insensitive pattern matching.
 */
using System.Configuration;
using System.Text.RegularExpressions;

namespace Server.Installer.Bootstrapper.Utilities
{
    public static class ConfigUtils
    {
        private const string ServerNamePattern = @"(?<=data source\=).*?(?=;)";
        private const string DatabaseNamePattern = @"(?<=initial catalog\=).*?(?=;)";
        public static void GetConnectionStringParameters(string path, string connectionStringName, out string serverName, out string databaseName)
        {
            // An unknown connection string name gives a null entry here, so reading
            // ConnectionString throws.
            var connectionString = ConfigurationManager
                .OpenMappedExeConfiguration(new ExeConfigurationFileMap() {ExeConfigFilename = path}, ConfigurationUserLevel.None)
                .ConnectionStrings
                .ConnectionStrings[connectionStringName]
                .ConnectionString;
            // For "Data Source=db1;Initial Catalog=Sales;" this yields db1 and Sales; a key that
            // is absent, or has no semicolon after its value, yields an empty string.
            serverName = Regex.Match(connectionString, ServerNamePattern, RegexOptions.IgnoreCase).Value;
            databaseName = Regex.Match(connectionString, DatabaseNamePattern, RegexOptions.IgnoreCase).Value;
        }
    }
}
