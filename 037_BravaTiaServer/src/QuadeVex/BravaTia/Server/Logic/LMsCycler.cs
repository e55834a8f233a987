using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using QuadeVex.BravaTia.Server.Data;
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Server.Enums;
using QuadeVex.BravaTia.Server.Properties;
using System.Collections.Specialized;
using QuadeVex.BravaTia.Server.Utils;

namespace QuadeVex.BravaTia.Server.Logic
{
    //Object of this class is responsible on the read cycle and some maintenance operations in the system
    //for licence managers
    internal class LMsCycler
    {
        //Class internal logger
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LMsCycler));
        //license manager reader timer interval
        private int _licenseCheckInterval;
        ///Timer that controls execution of license reads from license managers. Configured in the config file
        private System.Threading.Timer _lmReaderTimer;
        ///Collection of license manager handlers
        private Dictionary<string, LMHandler> _licenseHandlerCollection;
        //Default Extension cycle time
        private int _defaultExtensionCycleTime;
        //Is DEMO version
        private bool _isDemoVersion;
        //Time of most recent read from LM
        private System.DateTime _recentReadTime;
        //Indicates weather reader method is currently processing
        private static bool _readerProcessing;

        public LMsCycler()
        {
            //Interval of the database extraction is configured in the Settings file
            _licenseCheckInterval = Settings.Default.license_chek_interval;
            _logger.Info("Start reading license managers information every " + _licenseCheckInterval + " ms");

            //Default extension cycle time
            _defaultExtensionCycleTime = Properties.Settings.Default.default_extension_cycle_time_in_minutes * 1000 * 60;
            _isDemoVersion = Properties.Settings.Default.bravatia_demo_version;

            // MinValue makes the first tick see an enormous elapsed span, so the first read
            // happens immediately rather than one interval after start.
            _recentReadTime = System.DateTime.MinValue;
            _readerProcessing = false;
        }

        /// <summary>
        /// Initializes the license servers handlers by the server-port list
        /// </summary>
        private void InitLMHandlerCollection()
        {
            //get file name
            string fileName = Settings.Default.lm_fileName;
            //get files path
            string path = Settings.Default.lm_path;
            //get string collection from settings
            string line = "";
            string portString = "";

            //New The license manager handler collection
            _licenseHandlerCollection = new Dictionary<string, LMHandler>();

            StringCollection coll;
            coll = Settings.Default.lm_serves_lists;
            if (coll != null)
            {
                for (int i = 0; i < coll.Count; i++)
                {
                    try
                    {
                        line = coll[i];

                        string serverName = "";
                        int port = -1;
                        // A line is either "server" or "port@server"; a line with more than one
                        // '@' leaves the name empty and the port at -1.
                        string[] parts = line.Split("@".ToCharArray());

                        if (parts.Length == 1)
                        {
                            serverName = parts[0];
                        }
                        else if (parts.Length == 2)
                        {
                            // portString is declared outside the loop and is not reset per line,
                            // so a line without a port logs the port of the previous line while
                            // its handler still gets -1.
                            portString = parts[0].Trim();
                            if (portString.Trim() != "")
                            {
                                // A non-numeric port throws here and only that line is skipped;
                                // the remaining lines are still read.
                                port = Convert.ToInt32(portString);
                            }
                            serverName = parts[1].Trim();
                        }

                        if (_logger.IsInfoEnabled)
                        {
                            StringBuilder sb = new StringBuilder("Adding license manager to collection. name: ");
                            sb.Append(serverName);
                            sb.Append(" port: ");
                            sb.Append(portString);

                            _logger.Info(sb.ToString());
                        }

                        LMHandler lmHand = new LMHandler(serverName, port, fileName, path);
                        // Keys combine port and lower-cased server name, so the same server listed
                        // twice with different case is rejected as a duplicate by Add and logged
                        // by the catch below; a line without a port gets port -1 in its key.
                        _licenseHandlerCollection.Add(port.ToString() + "@" + serverName.ToLower(), lmHand);

                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error reading servers list line: " + line, ex);
                    }

                }
            }
        }

        //Time of most recent read from LM
        public System.DateTime RecentReadTime { get { return _recentReadTime; } }

        /// <summary>
        /// Run the TIMER that controls cyclic read from license managers and execution of email/flexLM maintenance opersations
        /// </summary>
        public void StartLMReaderTimer()
        {
            //initialize license managers handler collection
            InitLMHandlerCollection();

            //Init license manager timer
            _lmReaderTimer = new Timer(new TimerCallback(LMreaderTimer_Elapsed), null, 0, 5000);
        }

        private void LMreaderTimer_Elapsed(object data)
        {
            System.TimeSpan timeSpanSinceLastRead = DateTime.Now.Subtract(_recentReadTime);
            // The timer ticks every 5000 ms, so the configured interval is honoured only to
            // 5-second granularity: with an interval of 60000 a read starts on the first tick at
            // or after 60 s since the previous read finished.
            bool needToReadLM = (timeSpanSinceLastRead.TotalMilliseconds >= _licenseCheckInterval);
            bool refreshRequested = false;

            if (BravaTia_Services.refreshRequested)
            {
                // The 5-second floor lets a refresh request reuse a read taken moments ago instead
                // of hitting every license server again; either branch ends by signalling
                // syncEvent so a waiting requester is released.
                if (timeSpanSinceLastRead.TotalSeconds >= 5)
                {
                    _logger.Info("Recent time license was read: " + _recentReadTime.ToString("G") + ". More the 5 seconds elapsed. Reading refresh is required.");
                    refreshRequested = true;
                }
                else
                {
                    _logger.Debug("Setting event synchronizer");
                    _logger.Info("Data is up to date. Reading refresh is not required.");
                    BravaTia_Services.syncEvent.Set();
                }
            }

            if (needToReadLM || refreshRequested)
            {
                //Make sure that job is not duplicated
                if (!_readerProcessing)
                {
                    // The flag is set and cleared without a lock; a step below that throws is
                    // logged and the flag is reset in the finally block, so later ticks read again.
                    _readerProcessing = true;
                    try
                    {
                        //Read All LM servers
                        ReadLMs();
                        //Remove Dead Processes
                        RemoveDeadProcesses();
                        //Check LM Integrity and maintain it
                        LMchecks();
                        //define latest read time
                        _recentReadTime = System.DateTime.Now;
                    }
                    catch (Exception ex)
                    {
                        // Logged rather than thrown: an exception leaving a timer callback ends
                        // the service.
                        _logger.Error("Error reading license managers", ex);
                    }
                    finally
                    {
                        // Cleared only after _recentReadTime is updated, so the next tick measures the
                        // interval from the end of this read.
                        _readerProcessing = false;

                        _logger.Debug("Setting event synchronizer");
                        BravaTia_Services.syncEvent.Set();
                    }
                }
            }

            // The request flag is cleared on every tick, including ticks that skipped the read
            // because a read was still running, so a request that arrives during a long read is
            // dropped after at most one tick.
            lock (BravaTia_Services.lockerObject)
            {
                BravaTia_Services.refreshRequested = false;
            }
        }

        /// <summary>
        /// Run the cycle that extracts information about fleXlm licences
        /// </summary>
        private void ReadLMs()
        {
            //reset data in license data tables
            if (_licenseHandlerCollection != null)
            {
                //Reset update flag field prior to each reading
                ResetUpdateFlagInDB();
                //Iterate through license managers and read licenses
                foreach (LMHandler handler in _licenseHandlerCollection.Values)
                {
                    handler.ReadLM();
                }
                //Set Table records to forbidden that are not marked as valid
                SetObsoleteLicenses();
                //Move old products in use to history
                MoveOldProductsInUseToHistory();

            }
        }

        /// <summary>
        /// Reset records in table to make sure that they will not be considered as valid after Reading cycle
        /// </summary>
        private void ResetUpdateFlagInDB()
        {
            string firebirdConnString = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(firebirdConnString);
            string[] fields = new string[] { "UPDATE_FLAG" };
            string[] values = new string[] { "0" };
            // An empty where clause updates every row of the used-licenses table; for the
            // inventory only rows that are still open (DATE_TO null) are reset, so closed rows
            // keep their final state.
            da.UpdateDB("JALDEREN_USED_LICENSES", fields, values, "");
            da.UpdateDB("JALDEREN_LICENSE_INVENTORY", fields, values, "WHERE DATE_TO IS NULL");
        }

        /// <summary>
        /// Set dates tp isable licenses that are not valid after read from LM
        /// </summary>
        private void SetObsoleteLicenses()
        {
            string firebirdConnString = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(firebirdConnString);

            //JALDEREN_LICENSE_INVENTORY table: Set DATE_TO to disable licenses that are not valid after read from LM
            string[] fields = new string[] { "DATE_TO" };
            // Every inventory row not confirmed by this read gets the same closing timestamp,
            // formatted with the current culture's general pattern.
            string[] values = new string[] { System.DateTime.Now.ToString("G") };
            string whereClause = "WHERE DATE_TO IS NULL AND UPDATE_FLAG = '0'";
            da.UpdateDB("JALDEREN_LICENSE_INVENTORY", fields, values, whereClause);
        }

        private void MoveOldProductsInUseToHistory()
        {
            string firebirdConnString = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(firebirdConnString);
            StringBuilder query = new StringBuilder();
            // The copy runs before the delete with the same filter, so each stale usage record
            // reaches history before it is removed; the two statements are separate, so a failure
            // between them leaves rows in both tables.
            query.Append("INSERT INTO JALDEREN_USED_LICENSES_HS (LICENSE_ID, HOSTNAME, START_TIME, USER_NAME) ");
            query.Append("SELECT LICENSE_ID, HOSTNAME, START_TIME, USER_NAME FROM JALDEREN_USED_LICENSES ");
            query.Append("WHERE UPDATE_FLAG = '0'");
            da.ExecuteSQL(query.ToString());

            query = new StringBuilder("DELETE FROM JALDEREN_USED_LICENSES ");
            query.Append("WHERE UPDATE_FLAG = '0'");
            // The delete's row count is what gets logged, not the insert's.
            int n = da.ExecuteSQL(query.ToString());

            if (n > 0)
            {
                _logger.Info(n.ToString() + " records moved to history table");
            }
        }

        /// <summary>
        /// Stop cyclic read from license managers and execution of email/flexLM maintenance opersations
        /// </summary>
        public void StopLMReaderTimer()
        {
            if (_lmReaderTimer != null)
            {
                _logger.Info("Stopping LMTimer");
                _lmReaderTimer.Dispose();
            }
        }

        /// <summary>
        /// BravaTia agent could die and be restarted while there is license occurance on the workstation.
        /// When BravaTia dies all license processes must be deleted. We will not remove processes immediately
        /// since agent is configured to read process every 5 minutes. We shall remove processes if they have been inactie for
        /// three cycles
        /// </summary>
        private void RemoveDeadProcesses()
        {
            string firebirdConnString = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(firebirdConnString);

            //First: Delete inactive occurance
            StringBuilder query = new StringBuilder("DELETE FROM JALDEREN_PROCESS_PRODUCTS WHERE PROCESS_ID IN");
            // The timestamp difference is in days; multiplying by 86400000 gives milliseconds,
            // compared with three extension cycles, e.g. 3 × 300000 = 900000 ms for a 5-minute
            // cycle.
            query.Append(" (SELECT ID FROM JALDEREN_AGENT_PROCESSES WHERE (CURRENT_TIMESTAMP - LAST_HEARTBIT)*");
            query.Append(86400000);
            query.Append(" > ");
            query.Append(Convert.ToString(_defaultExtensionCycleTime * 3));
            query.Append(")");
            da.ExecuteSQL(query.ToString());

            //Second. Delete processes
            query = new StringBuilder("DELETE FROM JALDEREN_AGENT_PROCESSES WHERE (CURRENT_TIMESTAMP - LAST_HEARTBIT)*");
            query.Append(86400000);
            query.Append(" > ");
            query.Append(Convert.ToString(_defaultExtensionCycleTime * 3));
            int n = da.ExecuteSQL(query.ToString());

            if (n > 0)
            {
                _logger.Info(n.ToString() + " processes where removed from JALDEREN_AGENT_PROCEESES table since did not send Cycle Info more then 3 generations");
            }
        }

        /// <summary>
        /// Locate Macrovision error and maintain the system according to rules defined
        /// </summary>
        private void LMchecks()
        {
            try
            {
                bool send_email_notifications = Settings.Default.send_email_alerts;
                bool maintain_lms = Settings.Default.maintain_lm_independently;

                // Demo mode and a configuration with neither e-mail nor maintenance both skip the
                // checks entirely, before any database access.
                if (_isDemoVersion)
                    return;

                if (!send_email_notifications && !maintain_lms)
                    return;

                //DAL object instance
                string firebirdConnString = Settings.Default.db_location;
                iDataAccess da = new FirebirdDataAccess(firebirdConnString);
                //Get all Orphan Licenses
                List<ProductInUse> occurrences = DAL.LocateOrphanLicenses(da);

                //Kill hanged licenses
                if (occurrences != null)
                {
                    foreach (ProductInUse prod in occurrences)
                    {
                        TimeSpan duration = DateTime.Now - prod.StartingDate;

                        // Holdings that started 10 minutes ago or less are left alone so a license
                        // still in normal start-up is not treated as orphaned.
                        if (duration.TotalMinutes > 10)
                        {
                            if (!DAL.WorkstationIsUnmanaged(da, prod.ComputerName))
                            {
                                //Execute product release only if there is no record in kill table from 30 minutes ago
                                if (!HadSuccessfulKillRecently(da, prod.ComputerName, prod.Product.Name))
                                {
                                    ExecuteMaintenancePolicy(da, prod, AlertTypes.OrphanedLicense);
                                }
                                else
                                {
                                    //move station to unmanaged
                                    DAL.InsertToUnmanagedTable(da, prod.ComputerName);
                                    _logger.Info("Product: " + prod.Product.Name + " on computer: " + prod.ComputerName +
                                        " was already recently handled. Computer was moved to unmanaged stations table");
                                }
                            }
                            else        //computer is in the non managed list
                            {
                                _logger.Info("Computer: " + prod.ComputerName + " is in \"unmamnaged computers\" list. License will not be released");
                            }
                        }
                        else
                        {
                            _logger.Info("Product: " + prod.Product.Name + " on computer: " + prod.ComputerName + " handle: " + prod.Handle
                                + " active less than " + 10 + " and will not be killed");
                        }
                    }
                }


                //Get all double processes
                occurrences = DAL.LocateDoubleProcesses(da);
                if (occurrences != null)
                {
                    //Killed doubled processes
                    foreach (ProductInUse prod in occurrences)
                    {
                        TimeSpan duration = DateTime.Now - prod.StartingDate;
                        if (duration.TotalMinutes > 10)
                        {
                            // Doubled holdings skip the recent-kill check used for orphans; only
                            // the unmanaged list stops them being acted on.
                            if (!DAL.WorkstationIsUnmanaged(da, prod.ComputerName))
                            {
                                ExecuteMaintenancePolicy(da, prod, AlertTypes.DoubledLicense);
                            }
                        }
                        else
                        {
                            _logger.Info("Product: " + prod.Product.Name + " on computer: " + prod.ComputerName + " handle: " + prod.Handle
                                + " active less than " + 10 + " and will not be killed");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Cannot complete LM checks", ex);
            }
        }

        /// <summary>
        /// Execute maintenance operation according to settings
        /// </summary>
        /// <param name="prod"></param>
        private void ExecuteMaintenancePolicy(iDataAccess da, ProductInUse prod, AlertTypes alertType)
        {
            bool send_email_notifications = Settings.Default.send_email_alerts;
            bool maintain_lms = Settings.Default.maintain_lm_independently;

            //Kill process
            if (maintain_lms)
            {
                // The kill is recorded whether or not it succeeded; only rows with SUCCESSFUL='T'
                // count as a recent kill in HadSuccessfulKillRecently.
                KillLicenseResponse killResponse = LMUtils.KillProcess(prod);

                //Insert an entry to the kill table
                DAL.InsertToKillTable(da, prod, killResponse.Success);
            }

            //send email
            if (send_email_notifications)
            {
                //Don't whant to e-mail on killing if no maintenance plan is active and message is already sent regsrding this user and product
                if (!maintain_lms && DAL.SentMessageRecently(da, prod.ComputerName, prod.UserName, prod.Product.Name, alertType))
                {
                    _logger.Info("Message regarding station: " + prod.ComputerName + " and product " + prod.Product.Name + " was already sent recently. Alert will not be sent again");
                    return;
                }

                string mainMailserver = Settings.Default.email_server;
                int port = Settings.Default.email_port;
                string emailSender = Settings.Default.email_from;
                string mailUser = Settings.Default.email_user;
                string mailPassword = Settings.Default.email_password;
                string mailRecipient = Settings.Default.email_recipient;
                bool useSsl = Settings.Default.email_useSSL;
                MailSender mailSender = new MailSender(mainMailserver, port, mailUser, mailPassword, useSsl);
                StringBuilder subj = new StringBuilder("BravaTia ");
                if (maintain_lms)
                {
                    subj.Append("Action - License Release");
                }
                else
                {
                    subj.Append("Alert - Macrovision FLEXnet ERORR - ACTION NEEDED");
                }
                StringBuilder body = new StringBuilder("<p><U>Product</U>: ");
                body.Append(prod.Product.Name);
                body.Append("</p><p><U>User</U>: ");
                body.Append(prod.UserName);
                body.Append("</p><p><U>Started</U>: ");
                body.Append(prod.StartingDate.ToString("G"));
                body.Append("</p>");

                // Without maintenance the body gives the lmremove command built from the holding's
                // port, server, product and handle so an administrator can release it by hand.
                if (!maintain_lms)
                {
                    body.Insert(0, "<h3>BravaTia Alert - Macrovision FLEXnet ERORR - ACTION NEEDED</h3><br><U>Error</U>:  A license is held erronously by the floating license manager.");
                    body.Append("<p><U>Needed Action</U>: Release license held by ");
                    body.Append(prod.UserName);
                    body.Append("</p><p>(Use the command: lmutil lmremove -c ");
                    body.Append(prod.Port);
                    body.Append("@");
                    body.Append(prod.LicenseServerName);
                    body.Append(" -h ");
                    body.Append(prod.Product.Name);
                    body.Append(" ");
                    body.Append(prod.LicenseServerName);
                    body.Append(" ");
                    body.Append(prod.Port);
                    body.Append(" ");
                    body.Append(prod.Handle);
                    body.Append(" )</p>");

                    body.Append("<br><strong>Note</strong>: If you wish to solve this error automatically by using ");
                    body.Append("the BravaTia system, please check \"Solve license manager errors\" option ");
                    body.Append("on BravaTia Server Configuration screen and restart the BravaTia server.");
                }
                else
                {
                    body.Insert(0, "<h3>BravaTia Action - License Release</h3><br>");
                    body.Append("<p><U>Released By BravaTia at</U>: ");
                    body.Append(DateTime.Now.ToString("G"));
                    body.Append("</p>");

                    body.Append("<br><strong>Note</strong>: Should you not wish to receive ");
                    body.Append("e-mail notifications concerning the BravaTia's actions, ");
                    body.Append("please uncheck \"Send Email notifications\" option ");
                    body.Append("on BravaTia Server Configuration screen and restart the BravaTia server.");
                }

                // The messages-table record is written only after sendMail returns, so a send that
                // throws is not recorded and will be retried on a later cycle.
                mailSender.sendMail(emailSender, mailRecipient, "", "", subj.ToString(), body.ToString());

                //Add a record to Messages table
                DAL.InsertToMessagesTable(da, prod.ComputerName, prod.UserName, prod.Product.Name, alertType);

                _logger.Info("Email notice was sent to: " + mailRecipient + ". Subject: " + subj.ToString());
            }
        }

        private bool HadSuccessfulKillRecently(iDataAccess da, string stationName, string productName)
        {
            //Resulting boolean
            bool hadRecentKill = false;
            //Build up a SQL query
            StringBuilder query = new StringBuilder("SELECT COUNT(ID) ID_COUNT FROM JALDEREN_LICENSE_KILL_HS ");
            query.Append("WHERE PRODUCT_NAME='");
            query.Append(EscapeSqlLiteral(productName));
            query.Append("' AND STATION_NAME='");
            query.Append(EscapeSqlLiteral(stationName));
            //Successfull kill
            query.Append("' AND SUCCESSFUL='T' AND (CURRENT_TIMESTAMP-KILL_TIME)*24*60<");
            query.Append(30.ToString());

            // COUNT always returns a single row, so the scalar is never empty; it is a BIGINT in
            // Firebird 3, so it is converted rather than cast.
            int result = Convert.ToInt32(da.SelectScalar(query.ToString()));
            hadRecentKill = (result > 0);

            return hadRecentKill;
        }

        //Doubles single quotes so a value can be embedded in a SQL string literal
        private static string EscapeSqlLiteral(string value)
        {
            // Null is passed through unchanged, which would make the appended literal empty rather
            // than fail.
            return value == null ? null : value.Replace("'", "''");
        }
    }//ens of class
}//end of namespace
