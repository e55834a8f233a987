/*
 * Handles the XML messages that workstation agents send to the server: each incoming string is
 * parsed by XmlAnalyzer, dispatched on its message type, and answered with an XML reply built by
 * XMLBuilder. Heartbeats keep the computer table current, cycle-info reports refresh a process's
 * idle time and product list and may be answered with a policy or a shutdown order, and shutdown
 * notices delete the process rows and may record a closing statistic. The release decision
 * combines the idle timeout (agents report seconds, the fields hold milliseconds) with each
 * product's license usage percentage against a threshold. Database work runs through data access
 * objects created per call from the db_location setting and passed down to the helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using log4net;

using QuadeVex.BravaTia.Server.Data;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Server.Logic;
using QuadeVex.BravaTia.Server.Utils;
using System.Globalization;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Shared.VO;
using QuadeVex.BravaTia.Server.Enums;
using System.Runtime.CompilerServices;
using System.Collections.Specialized;

namespace QuadeVex.BravaTia.Server
{
    /// <summary>
    /// Listener for agent traffic; the constructor points the base at the agent listener port and
    /// SSL setting, and AnalyzeMessage is the single entry point for each received message.
    /// </summary>
    class AgentsListener : ListenerBase
    {
        /// <summary>
        /// These three flags are only forwarded to the agent policy reply built in
        /// ProcessAgentAliveRequest.
        /// </summary>
        private bool _hideAgentExitOption;
        private bool _hideAgentConfigOption;
        private bool _hideAgentServerQueryOption;
        /// <summary>
        /// Used only when building a shutdown reply, together with the temp projects location
        /// below.
        /// </summary>
        private bool _overrideExistingProjects;
        private string _tempProjectsLocation;
        /// <summary>
        /// Percentage limit for license usage; a product counts as over it only when usage is
        /// strictly greater, so 80 with 8 of 10 licenses in use (80%) does not trigger.
        /// </summary>
        private int _defaultThreshold;
        /// <summary>
        /// Held in milliseconds, while agents report idle time in seconds, so comparisons multiply
        /// the idle seconds by 1000.
        /// </summary>
        private int _defaultIdleTimeOut;
        /// <summary>
        /// Milliseconds, converted from the minutes setting in the constructor, and sent in the
        /// policy message for new processes.
        /// </summary>
        private int _defaultExtensionCycleTime;
        /// <summary>
        /// These two rates are only forwarded to the policy message for new processes.
        /// </summary>
        private int _extensionIORate;
        private int _extensionCPURate;
        /// <summary>
        /// Forwarded as-is to the agent policy reply.
        /// </summary>
        private StringCollection _unreportedSoftwareList;
     
        /// <summary>
        /// Reads the settings once, so changes to these particular settings take effect only for a
        /// listener built afterwards; the email and database settings are read again on each call.
        /// </summary>
        public AgentsListener() : base()
        {
            _hideAgentExitOption = Properties.Settings.Default.agent_hide_exit;
            _hideAgentConfigOption = Properties.Settings.Default.agent_hide_configuration;
            _hideAgentServerQueryOption = Properties.Settings.Default.agent_hide_server_status_query;
            _overrideExistingProjects = Properties.Settings.Default.override_existing_project_when_saving;
            _tempProjectsLocation = Properties.Settings.Default.temp_projects_location;
            _defaultThreshold = Properties.Settings.Default.default_trashhold;
            // Minutes become milliseconds: a setting of 30 gives 30 * 1000 * 60 = 1,800,000.
            _defaultIdleTimeOut = Properties.Settings.Default.default_idle_timeout_in_minutes * 1000 * 60;
            _defaultExtensionCycleTime = Properties.Settings.Default.default_extension_cycle_time_in_minutes * 1000 * 60;
            _extensionCPURate = Properties.Settings.Default.extension_cpu_rate;
            _extensionIORate = Properties.Settings.Default.extension_io_rate;
            _unreportedSoftwareList = Properties.Settings.Default.agent_unreported_software_list;

            _port = Properties.Settings.Default.agent_listener_port;
            _useSSL = Properties.Settings.Default.agent_listener_secure;
        }

        #region ListenerBase members
        /// <summary>
        /// Returns the reply text for one agent message. Unknown message types and any exception in
        /// parsing or dispatch both produce the same "Server Error" reply, and the exception is
        /// logged.
        /// </summary>
        public override string AnalyzeMessage(string message)
        {
            string retVal = "";

            try
            {
                // The analyzer parses the message once and is then handed to the chosen handler,
                // which pulls the agent or process data from it.
                XmlAnalyzer analyzer = new XmlAnalyzer(message);
                switch (analyzer.TypeOfMessage)
                {
                    // Keep-alive probes need no answer, so an empty reply is returned.
                    case MessageTypes.ProbeAlivePackage:
                        retVal = "";
                        break;

                    case MessageTypes.AliveRequest:
                        retVal = ProcessAgentAliveRequest(analyzer);
                        break;

                    case MessageTypes.CycleInfoRequest:
                        retVal = ProcessCycleInfoRequest(analyzer);
                        break;

                    case MessageTypes.ShuttingDownRequest:
                        retVal = ProcessShuttingDownRequest(analyzer);
                        break;

                    case MessageTypes.ServerStatusRequest:
                        // Server status and active product queries are answered by the shared
                        // RequestProcessor rather than by this listener.
                        retVal = RequestProcessor.ProcessLicenseInfoRequest(analyzer);
                        break;

                    case MessageTypes.ActiveProductsRequest:
                        retVal = RequestProcessor.ProcessActiveProductsRequest(analyzer);
                        break;

                    default:
                        retVal = XMLBuilder.BuildErrorMessage("Server Error");
                        break;
                }
            }
            catch (Exception ex)
            {
                retVal = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Server Error", ex);
            }

            return retVal;
        }
        #endregion

        /// <summary>
        /// Refreshes the reporting process in the database and decides the reply. A process seen
        /// for the first time gets a policy message; a process that should be released gets a
        /// shutdown message, which replaces any policy text. Errors are logged and the reply stays
        /// at whatever was set, which can be an empty string.
        /// </summary>
        private string ProcessCycleInfoRequest(XmlAnalyzer analyzer)
        {
            string retVal = "";

            try
            {
                AgentProcess agentProcess = analyzer.GetProcess();

                // The agent record is only needed for the idle-process email sent on the demo
                // path.
                Agent agent = DAL.GetAgentFromDB(agentProcess.HostName);

                // Must run before the release check, because the check reads the idle time back
                // from the row this call writes or inserts.
                bool isNewProcess = UpdateProcessInDB(agentProcess);
                
                XMLBuilder builder = new XMLBuilder();
                // Only a newly inserted process receives the policy; processes already in the
                // table get an empty reply unless they are released below.
                if (isNewProcess)
                {
                    retVal = builder.BuildPolicyMessage(agentProcess, _defaultExtensionCycleTime, _extensionIORate, _extensionCPURate);
                }

                //Check if process should be logged out
                if ( LogProcessOut(agentProcess.HostName, agentProcess.ProcessID))
                {
                    // Outside demo mode, a process past the idle timeout and over the license
                    // threshold is told to shut down; in demo mode, an email alert is sent instead
                    // and the reply is left unchanged.
                    if (!_isDemoVersion)
                    {
                        // The shutdown message takes a list, so the single process is wrapped in a
                        // one-element list.
                        List<AgentProcess> zombieProcList = new List<AgentProcess>();
                        zombieProcList.Add(agentProcess);
                        retVal = builder.BuildShutdownMessage(zombieProcList, _overrideExistingProjects, _tempProjectsLocation);
                    }
                    else
                    {
                        SendEmailNotice(agentProcess, agent);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not analyze message", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Emails one alert about an idle process when email alerts are enabled. A recent alert of
        /// the same type for the same host and process suppresses the email, and each sent email is
        /// recorded in the messages table so later calls can find it.
        /// </summary>
        private void SendEmailNotice(AgentProcess process, Agent idleAgent)
        {
            bool emailOn = Properties.Settings.Default.send_email_alerts;
            if (emailOn)
            {
                string dbLocation = Properties.Settings.Default.db_location;
                iDataAccess da = new FirebirdDataAccess(dbLocation);

                // Recency is decided inside DAL; this method only acts on its yes or no.
                if (DAL.SentMessageRecently(da, idleAgent.AgentHostName, "NULL", process.ProcessName, AlertTypes.IdleProcess))
                {
                    _logger.Info("Message regarding station: " + idleAgent.AgentHostName + " process: " + process.ProcessName +
                                " was already sent recently. Alert will not be sent again");
                    return;
                }

                // Builds the product list with duplicates removed while keeping first-seen order,
                // e.g. A, B, A becomes A, B.
                List<string> prodList = new List<string>();
                for (int i = 0; i < process.Products.Count; i++)
                {
                    if (!prodList.Contains(process.Products[i]))
                    {
                        prodList.Add(process.Products[i]);
                    }
                }

                string smtpServer = Properties.Settings.Default.email_server;
                int smtpPort = Properties.Settings.Default.email_port;
                string fromAddress = Properties.Settings.Default.email_from;
                string smtpUser = Properties.Settings.Default.email_user;
                string smtpPassword = Properties.Settings.Default.email_password;
                string toAddress = Properties.Settings.Default.email_recipient;
                bool smtpSSL = Properties.Settings.Default.email_useSSL;

                MailSender sender = new MailSender(smtpServer, smtpPort, smtpUser, smtpPassword, smtpSSL);
                StringBuilder subject = new StringBuilder("BravaTia LT Alert - Workstation \"");
                subject.Append(idleAgent.AgentHostName);
                subject.Append("\" has an idle process - ACTION NEEDED");

                // The agent's idle time is in seconds and is turned into whole minutes for the
                // text, so 1,800 seconds reads as 30.
                int minute = Convert.ToInt32(idleAgent.UserIdleTime / 60);

                StringBuilder body = new StringBuilder("<h3>BravaTia LT Alert - Workstation \"");
                // Values placed in the HTML body are HTML-encoded; the subject is plain text and
                // is built without encoding.
                body.Append(System.Net.WebUtility.HtmlEncode(idleAgent.AgentHostName));
                body.Append("\" has an idle process</h3><br>");
                body.Append("<p><U>Idle time</U>: more than ");
                body.Append(minute.ToString());
                body.Append(" minutes.</p>");
                body.Append("<p><U>Process is engaging the following products</U>: ");
                body.Append(System.Net.WebUtility.HtmlEncode(String.Join(",", prodList.ToArray())));
                body.Append("</p>");
                body.Append("<p><U>Action needed</U>: releasing the products is advisable.</p>");

                sender.sendMail(fromAddress, toAddress, "", "", subject.ToString(), body.ToString());

                // Recorded only after sendMail returns, so if sending throws, no record is written
                // and a later call will try again.
                DAL.InsertToMessagesTable(da, idleAgent.AgentHostName, null, process.ProcessName, AlertTypes.IdleProcess);

                _logger.Info("Email notice was sent to: " + toAddress + ". Subject: " + subject.ToString());
            }
        }


        /// <summary>
        /// Inserts or updates the agent process row keyed by process name, host and process id,
        /// then syncs its product rows. Returns true only when a new row was inserted; an update, a
        /// host missing from the computers table, more than one matching row, or an exception all
        /// return false.
        /// </summary>
        private bool UpdateProcessInDB(AgentProcess proc)
        {
            bool retVal = false;
            try
            {
                string dbLocation = Properties.Settings.Default.db_location;
                iDataAccess da = new FirebirdDataAccess(dbLocation);

                // Any entry for this host in the unmanaged table is removed before the process is
                // stored.
                DAL.RemoveFromUnmanagedTable(da, proc.HostName);
                
                // Processes are stored only for hosts already present in the computers table,
                // which heartbeats fill through UpdateAgentInDB.
                if (proc != null && DAL.ComputerExists(da, proc.HostName))
                {
                    // String values are embedded with single quotes doubled by EscapeSql; the
                    // numeric process id is appended directly.
                    StringBuilder sb = new StringBuilder("SELECT ID FROM JALDEREN_AGENT_PROCESSES WHERE ");
                    sb.Append("PROCESS_NAME='");
                    sb.Append(EscapeSql(proc.ProcessName));
                    sb.Append("' AND COMPUTER_HOSTNAME='");
                    sb.Append(EscapeSql(proc.HostName));
                    sb.Append("' AND PROCESS_ID=");
                    sb.Append(proc.ProcessID);

                    DataTable dt = da.SelectDB(sb.ToString());
                    if (dt != null)
                    {
                        if (dt.Rows.Count == 1)
                        {
                            //Update process
                            int dbID = (int)dt.Rows[0]["ID"];

                            // Only the idle time and heartbeat are refreshed; name, start time,
                            // user and session keep their inserted values.
                            string[] fields = new string[] { "IDLE_TIME", "LAST_HEARTBIT" };
                            // Idle time is formatted with the en-GB culture so the decimal
                            // separator is a point; the timestamp uses the current culture's
                            // general format.
                            string[] values = new string[] { proc.IdleTime.ToString(CultureInfo.GetCultureInfo("en-GB")), DateTime.Now.ToString("G") };
                            string restriction = "WHERE ID=" + dbID.ToString();

                            da.UpdateDB("JALDEREN_AGENT_PROCESSES", fields, values, restriction);

                            UpdateProcessProductsInDB(da, proc, dbID);
                        }
                        else if (dt.Rows.Count == 0)
                        {
                            _logger.Info("Adding new process to JALDEREN_AGENT_PROCESSES table. Process Name: " + proc.ProcessName 
                                         + " on Computer:" + proc.HostName);
                            // The new row's key comes from the process id sequence, and the same
                            // key is then used for its product rows.
                            long dbID = da.SelectSequence("GEN_PROCESS_ID");

                            string[] fields = new string[] { "ID", "PROCESS_NAME", "PROCESS_ID", "COMPUTER_HOSTNAME",
                                                            "START_TIME", "IDLE_TIME", "LAST_HEARTBIT", "USER_NAME", "SESSION_ID" };
                            string[] values = new string[] { dbID.ToString(), proc.ProcessName, proc.ProcessID.ToString(), proc.HostName,
                                                            DateTime.Now.ToString("G"), proc.IdleTime.ToString(CultureInfo.GetCultureInfo("en-GB")),
                                                            DateTime.Now.ToString("G"), proc.UserName, proc.SessionID };

                            da.InsertDB("JALDEREN_AGENT_PROCESSES", fields, values);
                            UpdateProcessProductsInDB(da, proc, dbID);
                            // Signals to the caller that the policy message should be sent.
                            retVal = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged with the process name and host and swallowed, so the caller
                // continues with false.
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder sb = new StringBuilder("Can not update process in JALDEREN_AGENT_PROCESSES table. Process name: ");
                    sb.Append(proc.ProcessName);
                    sb.Append(" Hostname: ");
                    sb.Append(proc.HostName);

                    _logger.Error(sb.ToString(), ex);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Decides whether a stored process should be released. It must be idle at least the
        /// timeout, and at least one of its products must belong to a monitored license manager, be
        /// over the usage threshold, and have no other active process in the same host, user and
        /// session holding that license.
        /// </summary>
        private bool LogProcessOut(string hostName, int processId)
        {
            bool retVal = false;

            string dbLocation = Properties.Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);

            AgentProcess proc = GetProcessFromDB(da, hostName, processId);
            // Example: timeout 1,800,000 ms and stored idle time 1,900 s gives 1,900,000, which is
            // not below the timeout, so products are checked. A process with no stored row is
            // never released.
            if (proc != null && proc.IdleTime * 1000 >= _defaultIdleTimeOut)
            {
                List<ProductData> productList = DAL.GetProcessData(da, proc.ProcessIdInDB);

                for (int i = 0; i < productList.Count; i++)
                {
                    // Usage as a percentage, e.g. 9 in use of 10 gives 90. With zero total
                    // licenses, double division yields NaN when none are in use (never over the
                    // threshold) or infinity otherwise (always over).
                    double percent = (((double)productList[i].NumOfLicensesInUse / (double)productList[i].TotalNumOfLicenses) * 100);

                    if (_logger.IsInfoEnabled)
                    { 
                        StringBuilder sb = new StringBuilder("Product: ");
                        sb.Append(productList[i].ProductName);
                        sb.Append("   LM name: ");
                        sb.Append(productList[i].LicenseManagerName);
                        sb.Append("   Number of licenses: ");
                        sb.Append(productList[i].TotalNumOfLicenses.ToString());
                        sb.Append("   Number of licenses in use: ");
                        sb.Append(productList[i].NumOfLicensesInUse.ToString());
                        sb.Append("   Usage rate: ");
                        sb.Append(percent.ToString());
                        sb.Append("   Default threshold: ");
                        sb.Append(_defaultThreshold.ToString());

                        _logger.Info(sb.ToString());
                    }

                    // A blank license manager name skips the product whatever its usage.
                    if (productList[i].LicenseManagerName.Trim() == "")
                    {
                        _logger.Info("Product is probably connected to a license manager that is not monitored by BravaTia Server");
                    }
                    else if (percent > _defaultThreshold)
                    {
                        // Another active process sharing the license keeps this process from being
                        // released for that product.
                        if (!OtherProcessUsesProduct(da, proc, productList[i].LicenseId))
                        {
                            // The loop keeps going after a match so every product is still checked
                            // and logged.
                            retVal = true;
                        }
                        else
                        {
                            _logger.Info("Other process uses " + productList[i].ProductName + ". Porcess will not be released");
                        }
                    }
                }
            }

            return retVal;
        }

        #region DB operation helper functions
        /// <summary>
        /// Doubles single quotes so values can sit inside quoted SQL literals, e.g. O'Neil becomes
        /// O''Neil; null stays null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Syncs the product rows of one process with its reported list using a mark-and-sweep
        /// pass. Every row is first marked 0, each reported product is updated to 1 or inserted,
        /// and rows still marked 0 are deleted. A null product list leaves the table untouched.
        /// </summary>
        private void UpdateProcessProductsInDB(iDataAccess da, AgentProcess proc, long processID)
        {
            List<string> productList = proc.Products;
            if (productList != null)
            {
                string[] fields;
                string[] values;

                // The marking step must come before the loop, otherwise the final delete would
                // remove nothing or the wrong rows.
                fields = new string[]{"UPDATE_FLAG"};
                values = new string[]{"0"};
                da.UpdateDB("JALDEREN_PROCESS_PRODUCTS", fields, values, "WHERE PROCESS_ID=" + processID.ToString());

                for (int i = 0; i < productList.Count; i++)
                {
                    // Existing rows are marked as kept, and their license id is refreshed only
                    // when a license can be found.
                    if (DAL.ProductExists(da, processID, productList[i]))
                    {
                        int licenseID = GetLicenseIDInDB(da, productList[i], proc.HostName);
                        if (licenseID != -1)
                        {
                            fields = new string[] { "UPDATE_FLAG", "LICENSE_ID" };
                            values = new string[] { "1", licenseID.ToString() };
                        }
                        else
                        {
                            fields = new string[] { "UPDATE_FLAG" };
                            values = new string[] { "1" };
                        }

                        da.UpdateDB("JALDEREN_PROCESS_PRODUCTS", fields, values, "WHERE PROCESS_ID=" + processID.ToString()
                                    + " AND PRODUCT_NAME='" + EscapeSql(productList[i]) + "'");
                    }
                    else
                    {
                        // New rows get a license id only when one is found; otherwise that column
                        // is left out of the insert.
                        int licenseID = GetLicenseIDInDB(da, productList[i], proc.HostName);
                        if (licenseID != -1)
                        {
                            fields = new string[] { "PROCESS_ID", "LICENSE_ID", "PRODUCT_NAME" };
                            values = new string[] { processID.ToString(), licenseID.ToString(), productList[i] };
                        }
                        else
                        {
                            fields = new string[] { "PROCESS_ID", "PRODUCT_NAME" };
                            values = new string[] { processID.ToString(), productList[i] };
                        }

                        // The insert leaves UPDATE_FLAG to the table's default.
                        da.InsertDB("JALDEREN_PROCESS_PRODUCTS", fields, values);
                    }
                }

                // Removes products the process no longer reports, such as one it held last cycle
                // but not in this one.
                string sql = "DELETE FROM JALDEREN_PROCESS_PRODUCTS WHERE PROCESS_ID=" + processID.ToString() + " AND UPDATE_FLAG = '0'";
                da.ExecuteSQL(sql);
            }
        }

        /// <summary>
        /// Finds the inventory id of the active license for a product in use on a given computer,
        /// or -1 when none is found or the query returns no table. When several rows match, the
        /// first returned is used.
        /// </summary>
        private int GetLicenseIDInDB(iDataAccess da, string productName, string computerName)
        {
            int retVal = -1;

            // The reported product name is first mapped to its equivalent inventory name by
            // LMUtils.
            string product = LMUtils.GetProductEquivalentName(productName);

            StringBuilder sb = new StringBuilder("select jalderen_license_inventory.id ");
            // Because the hostname test on the joined table sits in the where clause, only
            // inventory rows with a matching used-license row come back.
            sb.Append("from jalderen_license_inventory left join jalderen_used_licenses on jalderen_license_inventory.id=jalderen_used_licenses.license_id ");
            sb.Append("where jalderen_license_inventory.name='");
            sb.Append(EscapeSql(product));
            sb.Append("' and lower(jalderen_used_licenses.hostname)='");
            // Both sides are lowercased so the host match ignores case.
            sb.Append(EscapeSql(computerName.ToLower()));
            // Only licenses whose date_to is null, meaning not ended, are considered.
            sb.Append("' and jalderen_license_inventory.date_to is null");

            DataTable dt = da.SelectDB(sb.ToString());
            if (dt != null)
            {
                if (dt.Rows.Count > 0)
                {
                    retVal = (int) dt.Rows[0]["ID"];
                }
                else
                {
                    _logger.Info("Could not find license id for product: " + productName + " on workstation: " + computerName);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Loads one process row by host and agent-side process id into an AgentProcess, or returns
        /// null unless exactly one row matches.
        /// </summary>
        private AgentProcess GetProcessFromDB(iDataAccess da, string agentHostName, int processID)
        {
            AgentProcess retVal = null;

            StringBuilder sb = new StringBuilder("SELECT ID, PROCESS_NAME, START_TIME, IDLE_TIME, ");
            sb.Append("LAST_HEARTBIT, USER_NAME, SESSION_ID ");
            sb.Append("FROM JALDEREN_AGENT_PROCESSES WHERE COMPUTER_HOSTNAME='");
            sb.Append(EscapeSql(agentHostName));
            sb.Append("' AND PROCESS_ID=");
            sb.Append(processID.ToString());

            DataTable dt = da.SelectDB(sb.ToString());
            if (dt != null && dt.Rows.Count == 1)
            {
                int dbID = (int)dt.Rows[0]["ID"];
                string processName = (String)dt.Rows[0]["PROCESS_NAME"];
                DateTime startTime = (DateTime)dt.Rows[0]["START_TIME"];
                // Converted rather than cast so the idle time column's numeric type need not be
                // exactly double.
                double idleTime = Convert.ToDouble(dt.Rows[0]["IDLE_TIME"]);
                DateTime lastHeartbit = (DateTime)dt.Rows[0]["LAST_HEARTBIT"];
                string userName = (string)dt.Rows[0]["USER_NAME"];
                string sessionID = (string)dt.Rows[0]["SESSION_ID"];

                // Products are not loaded here; callers use ProcessIdInDB to fetch product data
                // separately.
                retVal = new AgentProcess(processName, processID);
                retVal.HostName = agentHostName;
                retVal.UserName = userName;
                retVal.SessionID = sessionID;
                retVal.IdleTime = idleTime;
                retVal.RecentCycleInfoTime = lastHeartbit;
                retVal.ProcessIdInDB = dbID;
            }

            return retVal;
        }

        /// <summary>
        /// Counts other processes on the same host, user and session that hold the given license
        /// and are still below the idle timeout. Returns true when that count is above zero; a
        /// license id of -1 skips the query and returns false.
        /// </summary>
        private bool OtherProcessUsesProduct(iDataAccess da, AgentProcess proc, int licenseID)
        {
            bool retVal = false;
            int processesCount = -1;

            if (licenseID != -1)
            {
                StringBuilder sb = new StringBuilder("select count(*) ");
                sb.Append("from jalderen_agent_processes left join jalderen_process_products on jalderen_agent_processes.id = jalderen_process_products.process_id ");
                // Values go through named parameters here instead of being joined into the SQL
                // text.
                sb.Append(" where jalderen_agent_processes.id <> @procnum");
                sb.Append(" and jalderen_agent_processes.computer_hostname = @hostname");
                sb.Append(" and jalderen_agent_processes.user_name=@username");
                sb.Append(" and jalderen_agent_processes.session_id=@sessionid");
                sb.Append(" and jalderen_process_products.license_id=@licenseid");
                // Idle seconds times 1000 are compared with the millisecond timeout, so only
                // processes that are not yet idle count as users of the license.
                sb.Append(" and jalderen_agent_processes.idle_time * 1000 < @defaultidletimeout");

                string[] parameterNames = new string[] { "@procnum", "@hostname", "@licenseid", "@username", "@sessionid", "@defaultidletimeout" };
                // Names and values are matched by position, so both arrays must stay in the same
                // order.
                string[] parameterValues = new string[] { proc.ProcessIdInDB.ToString(), proc.HostName, licenseID.ToString(), proc.UserName, proc.SessionID, _defaultIdleTimeOut.ToString() };
                object scalar = da.SelectScalarParameters(sb.ToString(), parameterNames, parameterValues);
                if (scalar != null)
                {
                    // COUNT is BIGINT in Firebird 3, so it is converted rather than cast.
                    processesCount = Convert.ToInt32(scalar);
                }

                // A null scalar leaves the count at -1, which reads as no other process.
                if (processesCount > 0)
                {
                    retVal = true;
                }

                if (_logger.IsInfoEnabled)
                {
                    StringBuilder sb1 = new StringBuilder("Checking if other processes use license id: ");
                    sb1.Append(licenseID.ToString());
                    sb1.Append(". Processes count: ");
                    sb1.Append(processesCount.ToString());
                    sb1.Append(". retVal: ");
                    sb1.Append(Convert.ToString(processesCount > 0));

                    _logger.Info(sb1.ToString());
                }
            }

            return retVal;
        }
        #endregion

        #region Agent messages processing
        /// <summary>
        /// Handles a heartbeat: records the agent in the computers table and replies with the agent
        /// policy. Only an exception here turns the reply into an error message.
        /// </summary>
        private string ProcessAgentAliveRequest(XmlAnalyzer analyzer)
        {
            string retVal = "";

            try
            {
                Agent agent = analyzer.GetAgent();
                
                // Database failures are logged inside UpdateAgentInDB and do not stop the policy
                // reply.
                UpdateAgentInDB(agent);

                XMLBuilder builder = new XMLBuilder();
                // The policy is built from constructor-time settings and the base's demo flag, so
                // every agent receives the same options.
                retVal = builder.BuildAgentPolicyMessage(_isDemoVersion,
                                                        _hideAgentExitOption, 
                                                        _hideAgentConfigOption,
                                                        _hideAgentServerQueryOption,
                                                        _unreportedSoftwareList);
            }
            catch (Exception ex)
            {
                retVal = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Could not analyze message", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Collects the processes of an idle host that should be released, each with its product
        /// names filled in. Returns null rather than an empty list when the host is not idle long
        /// enough or no process qualifies.
        /// </summary>
        private List<AgentProcess> LogAgentOut(string agentHostName)
        {
            List<AgentProcess> retVal = null;

            string dbLocation = Properties.Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);

            //Get agent idle time
            double agentIdleTime = DAL.AgentIdleTime(da, agentHostName);

            // A value of -1 from AgentIdleTime is treated below as unavailable and skips the whole
            // check.
            _logger.Info("Idle time for agent: " + agentHostName + " is: " + Convert.ToString(agentIdleTime * 1000) 
                         + ". Default idle time out is:" + _defaultIdleTimeOut);
            //is idle time higher than default idle time out?
            if (agentIdleTime != -1 && agentIdleTime * 1000 >= _defaultIdleTimeOut)
            {
                //Get agents processes
                StringBuilder sb = new StringBuilder("SELECT ID, PROCESS_ID, PROCESS_NAME FROM JALDEREN_AGENT_PROCESSES WHERE COMPUTER_HOSTNAME='");
                sb.Append(EscapeSql(agentHostName));
                sb.Append("'");
                // Each stored process of the host is rebuilt with its agent-side id and name, and
                // its product names come from the product table using the database id.
                DataTable dtAgentProcess = da.SelectDB(sb.ToString());

                if (dtAgentProcess != null)
                {
                    for (int i = 0; i < dtAgentProcess.Rows.Count; i++)
                    {
                        int id = (int)dtAgentProcess.Rows[i]["ID"];
                        int processId = (int)dtAgentProcess.Rows[i]["PROCESS_ID"];
                        string processName = (string)dtAgentProcess.Rows[i]["PROCESS_NAME"];

                        AgentProcess proc = new AgentProcess(processName, processId);

                        sb = new StringBuilder("SELECT PRODUCT_NAME FROM JALDEREN_PROCESS_PRODUCTS WHERE PROCESS_ID=");
                        sb.Append(id.ToString());
                        DataTable dtProcessProducts = da.SelectDB(sb.ToString());
                        if (dtProcessProducts != null)
                        {
                            for (int j = 0; j < dtProcessProducts.Rows.Count; j++)
                            {
                                string product = (string)dtProcessProducts.Rows[j]["PRODUCT_NAME"];

                                proc.Products.Add(product);
                            }
                        }

                        //Check if process should be loged out
                        if (LogProcessOut(da, id))
                        {
                            // The list is created on the first match only, which is why callers
                            // see null when nothing is to be released.
                            if (retVal == null)
                            {
                                retVal = new List<AgentProcess>();
                            }
                            _logger.Info("Process " + processName + " " + processId.ToString() + " passed its thrashhold and is to be removed");
                            retVal.Add(proc);
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Simpler release test by database id: true as soon as any product is over the usage
        /// threshold. Unlike the host and process id overload, it checks neither idle time, nor
        /// blank license managers, nor other processes sharing the license.
        /// </summary>
        private bool LogProcessOut(iDataAccess da, int processId)
        {
            bool retVal = false;

            List<ProductData> productList = DAL.GetProcessData(da, processId);

            for (int i = 0; i < productList.Count; i++)
            {
                // Same percentage as in the other overload, e.g. 3 of 4 in use gives 75, which
                // with a threshold of 70 stops the loop with true.
                double percent = (((double)productList[i].NumOfLicensesInUse / (double)productList[i].TotalNumOfLicenses) * 100);

                if (_logger.IsInfoEnabled)
                { 
                    StringBuilder sb = new StringBuilder("Product: ");
                    sb.Append(productList[i].ProductName);
                    sb.Append(" LM name: ");
                    sb.Append(productList[i].LicenseManagerName);
                    sb.Append("   Number of licenses: ");
                    sb.Append(productList[i].TotalNumOfLicenses.ToString());
                    sb.Append("   Number of licenses in use: ");
                    sb.Append(productList[i].NumOfLicensesInUse.ToString());
                    sb.Append("   Usage rate: ");
                    sb.Append(percent.ToString());
                    sb.Append("   Default threshold: ");
                    sb.Append(_defaultThreshold.ToString());
                    sb.Append(".  Return value: ");
                    sb.Append(Convert.ToString(percent > _defaultThreshold));

                    _logger.Info(sb.ToString());
                }

                // Breaking at the first product over the threshold means later products are not
                // logged.
                if (percent > _defaultThreshold)
                {
                    retVal = true;
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Emails one alert about an idle workstation, listing every product of the given processes
        /// once. It follows the process overload: skipped when alerts are off or an IdleStation
        /// alert for the host was recorded recently, and recorded after sending.
        /// </summary>
        private void SendEmailNotice(List<AgentProcess> idleProcList, Agent idleAgent)
        {
            bool emailOn = Properties.Settings.Default.send_email_alerts;
            if (emailOn)
            {
                string dbLocation = Properties.Settings.Default.db_location;
                iDataAccess da = new FirebirdDataAccess(dbLocation);
                // Only the host identifies a station alert, so one recent alert covers all its
                // processes.
                if (DAL.SentMessageRecently(da, idleAgent.AgentHostName, "NULL", "NULL", AlertTypes.IdleStation))
                {
                    _logger.Info("Message regarding station: " + idleAgent.AgentHostName + " was already sent recently. Alert will not be sent again");
                    return;
                }

                // Products across all processes are merged with duplicates removed, e.g. [A, B]
                // and [B, C] give A, B, C.
                List<string> prodList = new List<string>();
                for (int i = 0; i < idleProcList.Count; i++)
                {
                    for (int j = 0; j < idleProcList[i].Products.Count; j++)
                    {
                        if (!prodList.Contains(idleProcList[i].Products[j]))
                        {
                            prodList.Add(idleProcList[i].Products[j]);
                        }
                    }
                }

                string smtpServer = Properties.Settings.Default.email_server;
                int smtpPort = Properties.Settings.Default.email_port;
                string fromAddress = Properties.Settings.Default.email_from;
                string smtpUser = Properties.Settings.Default.email_user;
                string smtpPassword = Properties.Settings.Default.email_password;
                string toAddress = Properties.Settings.Default.email_recipient;
                bool smtpSSL = Properties.Settings.Default.email_useSSL;

                MailSender sender = new MailSender(smtpServer, smtpPort, smtpUser, smtpPassword, smtpSSL);
                StringBuilder subject = new StringBuilder("BravaTia LT Alert - Workstation \"");
                subject.Append(idleAgent.AgentHostName);
                subject.Append("\" is idle - ACTION NEEDED");

                // Idle seconds become whole minutes for the body, as in the process alert.
                int minute = Convert.ToInt32(idleAgent.UserIdleTime / 60);

                StringBuilder body = new StringBuilder("<h3>BravaTia LT Alert - Workstation \"");
                body.Append(System.Net.WebUtility.HtmlEncode(idleAgent.AgentHostName));
                body.Append("\" is idle</h3><br>");
                body.Append("<p><U>Idle time</U>: more than ");
                body.Append(minute.ToString());
                body.Append(" minutes.</p>");
                body.Append("<p><U>Staion is engaging the following products</U>: ");
                body.Append(System.Net.WebUtility.HtmlEncode(String.Join(",", prodList.ToArray())));
                body.Append("</p>");
                body.Append("<p><U>Action needed</U>: releasing the products is advisable.</p>");

                sender.sendMail(fromAddress, toAddress, "", "", subject.ToString(), body.ToString());

                // Recorded with no process name, matching the host-only recency check above.
                DAL.InsertToMessagesTable(da, idleAgent.AgentHostName, null, null, AlertTypes.IdleStation);

                _logger.Info("Email notice was sent to: " + toAddress + ". Subject: " + subject.ToString());
            }
        }

        /// <summary>
        /// Upserts the computer row for a heartbeating agent by host name: one row is updated with
        /// the new IP, agent flag, heartbeat and idle time, no row inserts one, and more than one
        /// row changes nothing. A null agent is ignored and errors are logged, not thrown.
        /// </summary>
        private void UpdateAgentInDB(Agent agent)
        {
            try
            {
                if (agent != null)
                {
                    string dbLocation = Properties.Settings.Default.db_location;
                    iDataAccess da = new FirebirdDataAccess(dbLocation);
                    StringBuilder sb = new StringBuilder("SELECT IP FROM JALDEREN_COMPUTERS WHERE ");
                    sb.Append("HOSTNAME='");
                    sb.Append(EscapeSql(agent.AgentHostName));
                    sb.Append("'");
                    
                    DataTable dt = da.SelectDB(sb.ToString());
                    if (dt != null)
                    {
                        // Only a single matching row is updated, so several rows for the same host
                        // name are left unchanged.
                        if (dt.Rows.Count == 1)
                        {
                            string agentIPAddress = (string)dt.Rows[0]["IP"];
                            // A changed IP is only logged; the update below stores the new address
                            // either way.
                            if (agentIPAddress != agent.AgentIpAddress)
                            {
                                _logger.Info("Agent details changed. From " + agentIPAddress + " to " + agent.AgentIpAddress);
                            }

                            // Marks the computer as running an agent and stamps the heartbeat in
                            // the current culture's general date format.
                            string[] fields = new string[] { "IP", "AGENT", "LAST_HEARTBIT", "USER_IDLE_TIME"};
                            string[] values = new string[] { agent.AgentIpAddress, "T", DateTime.Now.ToString("G"), agent.UserIdleTime.ToString(CultureInfo.GetCultureInfo("en-GB")) };
                            string restriction = "WHERE HOSTNAME='" + EscapeSql(agent.AgentHostName) + "'";

                            da.UpdateDB("JALDEREN_COMPUTERS", fields, values, restriction);
                        }
                        else if (dt.Rows.Count == 0)
                        {
                            // New hosts are inserted with the same fields plus the host name
                            // itself.
                            _logger.Info("Adding new agent to list. Agent Name: " + agent.AgentHostName);
                            string[] fields = new string[] { "HOSTNAME", "IP", "AGENT", "LAST_HEARTBIT", "USER_IDLE_TIME"};
                            string[] values = new string[] { agent.AgentHostName, agent.AgentIpAddress, "T", DateTime.Now.ToString("G"),agent.UserIdleTime.ToString(CultureInfo.GetCultureInfo("en-GB")) };
                            da.InsertDB("JALDEREN_COMPUTERS", fields, values);
                        }
                    }
                }
            }
            catch (Exception ex)
            { 
                // The log message reads the agent's host and IP, taken from the agent passed in.
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder sb = new StringBuilder("Can not update agent in JALDEREN_COMPUTERS table. Agent hostname: ");
                    sb.Append(agent.AgentHostName);
                    sb.Append(" IP: ");
                    sb.Append(agent.AgentIpAddress);

                    _logger.Error(sb.ToString(), ex);
                }
            }
        }

        /// <summary>
        /// Handles a process shutdown notice: deletes the process and its product rows, records a
        /// closing statistic for automatic shutdowns only, and replies with success. Any exception
        /// gives an error reply instead.
        /// </summary>
        private string ProcessShuttingDownRequest(XmlAnalyzer analyzer)
        {
            string retVal = "";

            try
            {
                string dbLocation = Properties.Settings.Default.db_location;
                iDataAccess da = new FirebirdDataAccess(dbLocation);

                // The process and the closing details come from the same message through two
                // separate analyzer calls.
                AgentProcess process = analyzer.GetProcess();

                //Remove process from DB
                RemoveProcessFromDB(da, process);

                ClosedProcess closedProc = analyzer.GetClosedProcess();

                // Shutdowns for any other reason are removed from the tables without a statistic.
                if (closedProc.ShutdownReason == ShutdownReasons.AutomaticShutdown)
                {
                    UpdateClosingStatistics(da, process, closedProc);
                }

                retVal = XMLBuilder.BuildSuccessMessage();
            }
            catch (Exception ex)
            {
                retVal = XMLBuilder.BuildErrorMessage("Server Error");
                _logger.Error("Could not analyze message", ex);
            }

            return retVal;
        }

        /// <summary>
        /// Adds one closing record with host, process id and name, the comma-joined product list
        /// (empty when products are null) and the close time in the current culture's general
        /// format.
        /// </summary>
        private void UpdateClosingStatistics(iDataAccess da, AgentProcess process, ClosedProcess closedProc)
        {
            string prodListStr = "";
            if (process.Products != null)
            {
                string[] arr = process.Products.ToArray();
                prodListStr = String.Join(", ", arr);
            }
            string[] fields = new string[] {"WORKSTATION", "PROCESS_ID", "PROCESS_NAME", "PRODUCTS_LIST", "CLOSING_TIME"};
            string[] values = new string[] { process.HostName, process.ProcessID.ToString(), process.ProcessName , prodListStr , closedProc.CloseTime.ToString("G") };

            da.InsertDB("JALDEREN_STATISTICS_CLOSINGS", fields, values);
        }

        /// <summary>
        /// Deletes the process row matched by host and agent-side process id together with its
        /// product rows. When zero or several rows match, nothing is deleted and nothing is logged.
        /// </summary>
        private void RemoveProcessFromDB(iDataAccess da, AgentProcess process)
        {
            string sql = "SELECT ID FROM JALDEREN_AGENT_PROCESSES WHERE COMPUTER_HOSTNAME='" + EscapeSql(process.HostName) + "' AND PROCESS_ID=" + process.ProcessID.ToString();

            DataTable dt = da.SelectDB(sql);
            if (dt != null && dt.Rows.Count == 1)
            { 
                int dbID = (int) dt.Rows[0]["ID"];

                // Product rows are deleted first so none is left pointing at a removed process id.
                sql = "DELETE FROM JALDEREN_PROCESS_PRODUCTS WHERE PROCESS_ID = " + dbID.ToString();
                da.ExecuteSQL(sql);

                sql = "DELETE FROM JALDEREN_AGENT_PROCESSES WHERE ID = " + dbID.ToString();
                da.ExecuteSQL(sql);

                _logger.Info("Removing process " + process.ProcessName + " (" + process.ProcessID.ToString() + 
                            ") from agent " + process.HostName);
            }

        }
        #endregion
    }
}
