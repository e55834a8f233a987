/*
 * Reads current EPDM license usage straight from SQL Server and passes it on as text.
 * ExecuteLicenseCommand runs the query from GetSqlQuery with the connection string from
 * EPDMConfig, writes a "status:" header and then one ';'-joined line per row, and wraps the text
 * in a stream that AnalyzeEpdm parses. License removal and the status command return fixed answers
 * without contacting the server.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Text;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.EPDM.EPDM;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
namespace BravaTia.LicenseManager.Plugin.EPDM
{
    internal class EPDMCommander : LicenseManagerCommander
    {
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }

        /// <summary>
        /// Connection and query errors are logged, not thrown: the stream then holds only the
        /// header while Result stays OK, so the analysis shows no licenses in use. Reader and
        /// connection are closed in finally on every path.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {
            string sqlConnectionString = ((EPDMConfig)_config).sqlConnectionString;
            string serverName = _config.BaseServer.LMHosts[0].Hostname; 

            SqlConnection connection = null;
            // AnalyzeEpdm skips this header line when reading.
            string output = "status:" + Environment.NewLine;
            SqlDataReader reader = null;
            try
            {
                connection = new SqlConnection(sqlConnectionString);
                PluginLogger.Instance().Debug("Connection string:" + MaskPassword(sqlConnectionString));

                SqlCommand command = new SqlCommand();
                command.CommandText = this.GetSqlQuery();
                command.CommandType = System.Data.CommandType.Text;
                command.Connection = connection;

                connection.Open();
                PluginLogger.Instance().Debug("Open sql connection");

                reader = command.ExecuteReader();
                PluginLogger.Instance().Debug("Epdm perform sql command");

                PluginLogger.Instance().Debug("EPDM reader. read from sql output");

                // One instance is reused for all rows; every field is overwritten before the line
                // is joined, so no value carries over between rows.
                EPDMDB epdmDB = new EPDMDB();


                while (reader.Read())
                {
                    PluginLogger.Instance().DebugFormat("reading...");
                    PluginLogger.Instance().DebugFormat("client computer {0} , User Name {1} , DB name {2} , Lic type {3} , login time (To String) {4} , login Time (DateTime) {5}",
                        reader["ClientComputer"].ToString(), reader["UserName"].ToString().Trim(), reader["DatabaseName"].ToString().Trim(), reader["LicenseType"].ToString().Trim(), reader["LoginTime"].ToString().Trim(), reader.GetDateTime(reader.GetOrdinal("LoginTime")).ToString("yyyy-MM-dd hh:mm:ss tt"));
                    try
                    {
                        epdmDB.ClientComputer = reader["ClientComputer"].ToString();
                        epdmDB.Username = reader["UserName"].ToString().Trim();
                        epdmDB.DatabaseName = reader["DatabaseName"].ToString().Trim();
                        epdmDB.LicenseType = reader["LicenseType"].ToString().Trim();
                        // The invariant culture with "yyyy-MM-dd hh:mm:ss tt" gives text, such as
                        // "2018-05-25 05:48:18 PM", that the first pattern in AnalyzeEpdm.formats
                        // reads back.
                        epdmDB.LoginTime = reader.GetDateTime(reader.GetOrdinal("LoginTime")).ToString("yyyy-MM-dd hh:mm:ss tt", CultureInfo.InvariantCulture);
                        // Field order user;database;type;computer;time is the order
                        // AnalyzeEpdm.GetUserTypeInUse indexes by.
                        string fulloutput = String.Join(";",epdmDB.Username, epdmDB.DatabaseName, epdmDB.LicenseType, epdmDB.ClientComputer, epdmDB.LoginTime);

                        PluginLogger.Instance().DebugFormat("Finished building output line to format {0} :", fulloutput);

                        output += fulloutput + Environment.NewLine;
                    }
                    catch (Exception ex)
                    {
                        // A failing row is logged and left out; later rows are still read.
                        PluginLogger.Instance().Error("Failed reading from db while reading line in sql output:" + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("EPDM: Error connection to sql server with connection string" + MaskPassword(sqlConnectionString), ex);
                PluginLogger.Instance().Debug("Exception in EPDM commander:", ex);
            }
            finally
            {
                if (reader != null && !reader.IsClosed)
                {
                    reader.Close();
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }

            // The header is present even when no row was read.
            StreamReader sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(output)));
            LicenseOutput licOutput = new LicenseOutput {
                OutputStream = sr,
                Result = new OutputState
                {
                    Key = OutputStateKey.OK,
                    Message = ""
                }
            };
            // The first configured LM host is used here and for serverName, so LMHosts must hold
            // at least one entry.
            this.SetOutputHost(ref licOutput, _config.BaseServer.LMHosts[0]);
            return licOutput;
        }

        /// <summary>
        /// Returns the connection string with any password replaced by asterisks for logging; a
        /// string the builder cannot parse gives an empty string rather than the raw text.
        /// </summary>
        private static string MaskPassword(string connectionString)
        {
            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists sessions by joining LoggedInUsers with itself and master..sysprocesses on spid.
        /// The first part keeps processes whose program name contains EdmServ and maps ProgramType
        /// 0, 1 and 2 to the three client feature names; the second keeps ConisioWebServer
        /// processes with ProgramType 3 as "Web". Column names come from the first part, which the
        /// reader uses by name; any other ProgramType there yields NULL, read as an empty string
        /// that matches no feature.
        /// </summary>
        private string GetSqlQuery()
        {

            string sql = @"SELECT DISTINCT liu.hostname as 'ClientComputer', liu.username as 'Username', gliu.DatabaseName,  liu.login_time as 'LoginTime', 
                                CASE when gliu.ProgramType=0 then 'CAD Editor' when gliu.ProgramType=1 then 'Contributor' when gliu.ProgramType=2 then 'Viewer' end as LicenseType 
                                    from ConisioMasterDb.dbo.LoggedInUsers liu, ConisioMasterDb.dbo.LoggedInUsers gliu,master..sysprocesses sp
                                        Where liu.spid = gliu.spid and liu.spid = sp.spid and upper(sp.program_name) like upper('%EdmServ%') 
                                        UNION ALL
                                         select liu.hostname as 'Computer', liu.username as 'Username', gliu.DatabaseName,liu.login_time as 'LoginTime', 'Web' as LicenseType from ConisioMasterDb.dbo.LoggedInUsers liu, ConisioMasterDb.dbo.LoggedInUsers gliu,
                                    master..sysprocesses sp Where liu.spid = gliu.spid and liu.spid = sp.spid and upper(sp.program_name) like upper('%ConisioWebServer%') and gliu.ProgramType=3
                                        Order by liu.hostname";

            PluginLogger.Instance().Debug("EPDM sql query, (fixed sql):" + sql);
            return sql;
        }

        /// <summary>
        /// Fixed text; EPDMAnalyzer.AnalyzeNodeStatus reports OK without reading it.
        /// </summary>
        protected override StreamReader ExecuteStatusCommand()
        {
            return new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("no status")));
        }
    }
}
