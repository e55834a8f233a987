/*
 * Turns pending lmutil output rows into stored XML messages as a pre-script action. The
 * constructor builds an NHibernate session factory for the given database type with the three
 * entity maps. Perform opens a session, either with its own transaction or on a connection the
 * caller supplies, and PerformInternal saves one PersistedMessage for each row whose status is New
 * or Updated. The map constructors call TableCase while the factory is built, so the MySQL
 * lowercase flag is set before that.
 */
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using NHibernate;
using NHibernate.Dialect;
using NHibernate.Driver;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text;

namespace BravaTia.Actions
{
    public class PreV3200Action : IPreScriptAction
    {
        private ISessionFactory _factory;
        private DbConnection _connection;
        /// <summary>
        /// Static so the map classes can read it through TableCase; only the MySQL branch sets it.
        /// </summary>
        private static bool _isLowerCaseDB;

        /// <summary>
        /// Format items: 0 and 1 are the output and execution times in the license server's zone, 2
        /// the port, 3 the server name and 4 the raw output text, placed inside a CDATA section.
        /// </summary>
        private const string PersistMsgFormat = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\"?>\r\n" +
            "<ULM>\r\n" +
            "\t<MESSAGE msg_id=\"1\" server_local_time=\"{0:yyyy-MM-dd_HH:mm:ss}\" type=\"ExternalCommand\"/>\r\n" +
            "\t<details command_key=\"data_inquiry\" command_line=\"na\" execution_local_date=\"{1:yyyy-MM-dd_HH:mm:ss}\" lm=\"FLEXlm\" output_format=\"Raw\" port=\"{2}\" read_interval=\"55\" server=\"{3}\"/>\r\n" +
            "\t<info><![CDATA[{4}]]></info>\r\n" +
            "</ULM>";
        public PreV3200Action(string dbType, ActionParams actionParams)
        {
            _connection = actionParams.Connection;
            IPersistenceConfigurer persistanceConfigurer = null;
            switch (dbType)
            {
                case "SqlServer":
                    persistanceConfigurer = MsSqlConfiguration.MsSql2005.ConnectionString(actionParams.ConnectionString);
                    break;
                case "Firebird":
                    persistanceConfigurer = new FirebirdConfiguration().ConnectionString(actionParams.ConnectionString);
                    break;
                case "MySql":
                    persistanceConfigurer = MySQLConfiguration.Standard.
                        Driver<DotConnectMySqlDriver>().
                        Dialect<MySQLDialect>().ConnectionString(actionParams.ConnectionString);
                    _isLowerCaseDB = true;
                    break;
            }
            

            _factory = Fluently.Configure()
                .Mappings(m => m.FluentMappings.Add<LMUtilOutputMap>())
                .Mappings(m => m.FluentMappings.Add<LicenseServerMap>())
                .Mappings(m => m.FluentMappings.Add<PersistedMessageMap>())
                .Database(persistanceConfigurer)
                .BuildSessionFactory();
        }
        public void Perform()
        {
            // Without a supplied connection the session commits its own transaction; with one, the
            // session only flushes its inserts and leaves committing to whoever owns that
            // connection.
            if (_connection == null)
            {
                using (ISession session = _factory.OpenSession())
                using (ITransaction tx = session.BeginTransaction())
                {
                    PerformInternal(session);
                    tx.Commit();
                }
            }
            else
            {
                using (ISession session = _factory.OpenSession(_connection))
                {
                    PerformInternal(session);
                    session.Flush();
                }
            }
        }

        private void PerformInternal(ISession session)
        {   
            var loutputs = session.QueryOver<LMUtilOutput>().Where(o => o.Status == (int)LmOutputStatus.New || o.Status == (int)LmOutputStatus.Updated).List();
            // No pending rows means nothing to write.
            if (loutputs == null || loutputs.Count < 1) return;
            foreach (var item in loutputs)
            {
                
                // FindSystemTimeZoneById throws when TimeZone holds no known zone id, which stops
                // the whole batch; reading LicenseServer here loads the referenced row.
                TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(item.LicenseServer.TimeZone);
                DateTime timeUTC = TimeZoneInfo.ConvertTimeFromUtc(item.TimeUTC, tzi);
                DateTime excutionTimeUTC = TimeZoneInfo.ConvertTimeFromUtc(item.ExcutionTimeUtc, tzi);
                string pm = string.Format(PersistMsgFormat, timeUTC, excutionTimeUTC,item.Port,item.Server,item.OutputText);
                var persistedMessage = new PersistedMessage
                {
                    CustomerName = "none",
                    LMServer = item.Server,
                    IsZipped = false,
                    MsgBody = Encoding.UTF8.GetBytes(pm),
                    MsgStatus = (int)PersistedMsgStatus.New,
                    IsMultiPart = false,
                    MsgType = "ExternalCommand",
                    Port = item.Port,
                    MsgLmLocalTime = timeUTC,
                    InsertDateUtc = DateTime.UtcNow
                };
                session.Save(persistedMessage);
            }
        }
        public static string TableCase(string table)
        {
            // Returns the name unchanged unless the MySQL configuration was built, e.g.
            // JALDEREN_LICENSE_SERVERS stays as is on SQL Server and becomes
            // jalderen_license_servers on MySQL.
            if (!_isLowerCaseDB) return table;
            return table.ToLower();
        }

    }
}
