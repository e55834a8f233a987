/*
 * Turns parsed client requests, read through an XmlAnalyzer, into XML response strings. The
 * license-info and active-products handlers first raise a shared refresh flag on BravaTia_Services
 * and block on its event until another thread sets it, and only then read current data. The other
 * handlers open a Firebird data access object on the configured database location, query through
 * DAL, and build XML with XMLBuilder. Most handlers then pass that XML through Transform, which
 * applies an embedded XSL sheet chosen by message type and requested format. The license-usage and
 * remove-license replies are returned without transformation.
 */
#region Using Directives
using System;
using System.Collections.Generic; 
using System.Text; 
using System.Data ; 
using System.Xml; 
using System.Xml.Xsl;
using log4net ;
using System.IO ;
using System.Reflection;
using QuadeVex.BravaTia.Server.Data; 
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Server.Logic ;
using QuadeVex.BravaTia.Server.Properties;
using QuadeVex.BravaTia.Shared.Enums;

#endregion Using Directives

namespace QuadeVex.BravaTia.Server   
{
    /// <summary>
    /// Stateless apart from the logger; every handler builds its own data access object, so calls
    /// share only what BravaTia_Services and the database hold.
    /// </summary>
    public static class RequestProcessor 
    {

        #region Private Members
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(RequestProcessor));
        #endregion Private Members

        #region Public Methods
        public static string ProcessLicenseInfoRequest(XmlAnalyzer analyzer)
        {    
            string strRetVal = "";

            _logger.Debug("Resetting event synchronizer");
            // Resetting before raising the flag means the following WaitOne returns only once the
            // event is set again after this point.
            BravaTia_Services.syncEvent.Reset();
            // The flag is written under lockerObject, the same lock object on BravaTia_Services
            // that guards refreshRequested.
            lock (BravaTia_Services.lockerObject)
            {
                BravaTia_Services.refreshRequested = true;
            }
            _logger.Debug("Waiting for synchronizer to be set");
            // WaitOne has no timeout here, so the request thread stays blocked until syncEvent is
            // set.
            BravaTia_Services.syncEvent.WaitOne();
            _logger.Debug("After synchronizer is set - continue http request");
            
            // Read only after the wait, so the list reflects whatever the refresh stored.
            List<ProductData> serverToLicensesCollection = DAL.GetLicenseServerStatus();

            strRetVal = XMLBuilder.BuildLicenseServerInfoMessage(serverToLicensesCollection);
            // Transform hands back the XML unchanged when the requested format is blank or the
            // transformation fails.
            strRetVal = Transform(strRetVal, MessageTypes.LicensesInfoMsg.ToString(), analyzer.XslFormat);
            return strRetVal;
        }

        public static string ProcessLicenseUsageRequest(XmlAnalyzer analyzer, bool isDemoVersion)
        {
            string strRetVal = "";
            LicenseUsageRequest req = analyzer.GetLicenseUsageRequest();
            string message;            

            if (isDemoVersion)
            {
                // In demo mode only the day, week and month resolutions are refused, with an error
                // message; hours and minutes still run.
                if ((req.Resolution == "days") || (req.Resolution == "weeks") || (req.Resolution == "months"))
                {
                    message = "This feature is available only at the full version of BravaTia";
                    return XMLBuilder.BuildErrorMessage(message);
                }
            }

            int numOfLicenses;
            List<LicenseUsageResponse> results = new List<LicenseUsageResponse>();
            string dbLocation = Settings.Default.db_location;
            // A fresh data access object is made per request and passed into each DAL call below.
            iDataAccess da = new FirebirdDataAccess(dbLocation);  

            if (_logger.IsDebugEnabled)
            {
                StringBuilder strStartMsg = new StringBuilder("License usage request. server: ");
                strStartMsg.Append(req.ServerName);
                strStartMsg.Append(" product: ");
                strStartMsg.Append(req.ProductName);
                strStartMsg.Append(" from: ");
                strStartMsg.Append(req.StartTime.ToString("G"));
                strStartMsg.Append(" to: ");
                strStartMsg.Append(req.EndTime.ToString("G"));
                strStartMsg.Append(" resolution: ");
                strStartMsg.Append(req.Resolution);
                _logger.Debug(strStartMsg.ToString());
            }

            // DateTime.MinValue in either bound marks a date that was not parsed; the method then
            // logs and returns an empty string.
            if((req.StartTime != DateTime.MinValue) && (req.EndTime != DateTime.MinValue))
            {
                if (req.Resolution == "hours")
                {
                    // Splits the range into one-hour intervals, clipping the last to EndTime. For
                    // example, 10:00 to 12:30 gives 10:00–11:00, 11:00–12:00 and 12:00–12:30. If
                    // StartTime is not before EndTime, no interval is produced.
                    for (DateTime st = req.StartTime; st < req.EndTime; st = st.AddHours(1))
                    {
                        DateTime et = st.AddHours(1);
                        if (et > req.EndTime)
                            et = req.EndTime;
                        _logger.Debug("An hour interval from " + st.ToString("G") + " to " + et.ToString("G"));
                        // Each interval's figure is the peak from GetLicenseUsagePerHour, not a
                        // total.
                        numOfLicenses = GetLicenseUsagePerHour(da, new LicenseUsageRequest(req.ProductName, req.ServerName, st, et, req.Resolution));
                        results.Add(new LicenseUsageResponse(st, et, numOfLicenses));
                    }
                }
                else if (req.Resolution == "minutes")
                {
                    // Takes one point sample at the start of each minute. The end time
                    // DateTime.MinValue marks the response as a point rather than an interval, and
                    // et is computed and clipped here but never stored.
                    for (DateTime st = req.StartTime; st < req.EndTime; st = st.AddMinutes(1))
                    {
                        DateTime et = st.AddMinutes(1);
                        if (et > req.EndTime)
                            et = req.EndTime;                            
                        _logger.Debug("A minute " + st.ToString("G"));
                        numOfLicenses = DAL.GetNumOfLicensesAtATime(da, req.ServerName, req.ProductName, st);
                        results.Add(new LicenseUsageResponse(st, DateTime.MinValue, numOfLicenses));
                    }
                    // Adds a last sample at EndTime itself. So 10:00 to 10:03 yields 10:00, 10:01,
                    // 10:02 and 10:03, and 10:00 to 10:02:30 yields 10:00, 10:01, 10:02 and
                    // 10:02:30.
                    _logger.Debug("A minute " + req.EndTime.ToString("G"));
                    numOfLicenses = DAL.GetNumOfLicensesAtATime(da, req.ServerName, req.ProductName, req.EndTime);
                    results.Add(new LicenseUsageResponse(req.EndTime, DateTime.MinValue, numOfLicenses));
                }
                else if (req.Resolution == "days")
                {
                    // The day, week and month branches replace the whole results list with DAL's
                    // aggregated rows.
                    results = DAL.GetLicenseUsagePerDay(da, req.ServerName, req.ProductName, req.StartTime, req.EndTime);
                    
                }
                else if (req.Resolution == "weeks")
                {                    
                    results = DAL.GetLicenseUsagePerWeek(da, req.ServerName, req.ProductName, req.StartTime, req.EndTime);
                }
                else if (req.Resolution == "months")
                {                    
                    results = DAL.GetLicenseUsagePerMonth(da, req.ServerName, req.ProductName, req.StartTime, req.EndTime);
                }

                // Computed for every resolution. An unrecognised resolution still reaches here
                // with an empty results list.
                int qty = DAL.GetLicenseQuantity(da, req.ServerName, req.ProductName, req.StartTime, req.EndTime); 

                strRetVal = XMLBuilder.BuildLicenseUsageInfoMessage(qty, results);
            }
            else
            {
                _logger.Error("Dates are not properly formatted (DD/MM/YYYY HH:MM:SS). Request cannot be processed"); 
            }

            return strRetVal;
        }

        /// <summary>
        /// Estimates the peak count in an interval by sampling every ten minutes from StartTime
        /// while before EndTime, then once at EndTime, and keeping the largest value. For 10:00 to
        /// 11:00 that is 10:00, 10:10 … 10:50 and 11:00, seven samples. Because the maximum starts
        /// at 0, the result is never below zero.
        /// </summary>
        private static int GetLicenseUsagePerHour(iDataAccess da, LicenseUsageRequest req)
        {
            int maxNumOfInHour = 0;
            int numOfLicenses = 0;
            // The sampling interval in minutes; a smaller step means more DAL queries per hour.
            double step = 10; // 10 minutes
            DateTime st = req.StartTime;
            while (st < req.EndTime)
            {
                numOfLicenses = DAL.GetNumOfLicensesAtATime(da, req.ServerName, req.ProductName, st);
                if (numOfLicenses > maxNumOfInHour)
                    maxNumOfInHour = numOfLicenses;
                if (_logger.IsDebugEnabled)
                {
                    StringBuilder msgBuilder = new StringBuilder("Number of ");
                    msgBuilder.Append(req.ProductName);
                    msgBuilder.Append(" at ");
                    msgBuilder.Append(st.ToString("G"));
                    msgBuilder.Append(" is ");
                    msgBuilder.Append(numOfLicenses.ToString());
                    _logger.Debug(msgBuilder.ToString());
                }
                st = st.AddMinutes(step);
            }

            // The end sample is taken separately because the loop stops before EndTime.
            numOfLicenses = DAL.GetNumOfLicensesAtATime(da, req.ServerName, req.ProductName, req.EndTime);
            if (numOfLicenses > maxNumOfInHour)
                maxNumOfInHour = numOfLicenses;
            if (_logger.IsDebugEnabled)
            {
                StringBuilder msgBuilder2 = new StringBuilder("Number of ");
                msgBuilder2.Append(req.ProductName);
                msgBuilder2.Append(" at ");
                msgBuilder2.Append(req.EndTime.ToString("G"));
                msgBuilder2.Append(" is ");
                msgBuilder2.Append(numOfLicenses.ToString());
                _logger.Debug(msgBuilder2.ToString());
            }
            if (_logger.IsDebugEnabled)
            {
                StringBuilder msgBuilder3 = new StringBuilder("Total number of licenses between ");
                msgBuilder3.Append(req.StartTime.ToString("G"));
                msgBuilder3.Append(" and ");
                msgBuilder3.Append(req.EndTime.ToString("G"));
                msgBuilder3.Append(" is ");
                msgBuilder3.Append(maxNumOfInHour.ToString());
                _logger.Debug(msgBuilder3.ToString());
            }

            return maxNumOfInHour;
        }

        /// <summary>
        /// Uses the same reset, flag and wait handshake as ProcessLicenseInfoRequest before reading
        /// products in use.
        /// </summary>
        public static string ProcessActiveProductsRequest(XmlAnalyzer analyzer)
        {
            string strRetVal = "";            

            _logger.Debug("Resetting event synchronizer");
            BravaTia_Services.syncEvent.Reset();
            lock (BravaTia_Services.lockerObject)
            {
                BravaTia_Services.refreshRequested = true;
            }
            _logger.Debug("Waiting for synchronizer to be set");
            BravaTia_Services.syncEvent.WaitOne();

            List<ProductInUse> productsInUse = DAL.GetProductsInUse();

            strRetVal = XMLBuilder.BuildActiveProductsInfoMessage(productsInUse);
            strRetVal = Transform(strRetVal, MessageTypes.ProductsInUseInfoMsg.ToString(), analyzer.XslFormat);
            return strRetVal;
        }

        /// <summary>
        /// Looks up the running product by name and license server. If none is found it returns an
        /// empty string and kills nothing. Otherwise it asks LMUtils to kill the session identified
        /// by the request's handle on the product's port, records the outcome in the kill table,
        /// and returns the response XML untransformed.
        /// </summary>
        public static string ProcessRemoveLicenseRequest(XmlAnalyzer analyzer)
        {
            string strRetVal = "";
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);
            KillLicenseRequest req = analyzer.GetRemoveLicenseRequest();
            ProductInUse prodInUse = DAL.GetProductInUseByProductName(da, req.ProductName, req.LicenseServerName);
            if (prodInUse != null)
            { 
                KillLicenseResponse killResponse = LMUtils.KillProcess(req.LicenseServerName, req.ProductName, prodInUse.Port, req.Handle);
                // The attempt is recorded whether or not the kill succeeded, together with its
                // success flag.
                DAL.InsertToKillTable(da, prodInUse, killResponse.Success);
                strRetVal = XMLBuilder.BuildRemoveLicenseInfoMessage(killResponse);
            }               
            return strRetVal;
        }

        /// <summary>
        /// Applies an XSL sheet embedded in the assembly, named
        /// QuadeVex.BravaTia.Server.Xslt_files.&lt;type&gt;.&lt;format&gt;.xsl, where type is a
        /// MessageTypes name. A blank format skips the transform. A null format throws inside the
        /// try, as does any loading or transforming failure, and those cases are logged and the
        /// input XML is returned, so callers always get a string.
        /// </summary>
        private static string Transform(string xml, string type, string format)
        {
            try
            {
                if (format.Trim() == "")
                {
                    return xml;
                }
                else
                {
                    XmlDataDocument xd = new XmlDataDocument();
                    xd.LoadXml(xml);
                    // Resources are looked up in the assembly of the method calling Transform, so
                    // the .xsl files must be embedded there under exactly this naming scheme.
                    Assembly asm = Assembly.GetCallingAssembly();

                    Stream xslStream = asm.GetManifestResourceStream
                        ("QuadeVex.BravaTia.Server.Xslt_files." + type + "." + format + ".xsl");

                    XmlTextReader reader = new XmlTextReader(xslStream);
                    XslCompiledTransform proc = new XslCompiledTransform();
                    proc.Load(reader);

                    //Write the output to a StringBuilder.
                    StringWriter s = new StringWriter();
                    XmlTextWriter writer = new XmlTextWriter(s);
                    // Indented output makes the transformed text multi-line.
                    writer.Formatting = Formatting.Indented;

                    // No XSLT argument list is passed, so the sheets receive no external
                    // parameters.
                    proc.Transform(xd, null, writer);
                    // Closing the writer flushes it into the StringWriter before its text is read.
                    writer.Close();
                    return s.ToString();
                }
            }
            catch (Exception ex)
            {
                
                _logger.Error("Error transforming " + type + " request to " + format +
                    " format.", ex);
                return xml;
            }
        }

        /// <summary>
        /// Reads all unmanaged workstation rows with a fixed query through the data access object
        /// directly rather than DAL. A null table gives an empty list, and the message is still
        /// built and transformed.
        /// </summary>
        public static string ProcessUnmanagedWorkstationsRequest(XmlAnalyzer analyzer)
        {
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);

            string query = "SELECT HOSTNAME, DATE_FROM FROM JALDEREN_UNMANAGED_WORKSTATIONS";
            DataTable dt = da.SelectDB(query);
            _logger.Debug("Query: " + query);
            List<UnmanagedWorkstationsResponse> results = new List<UnmanagedWorkstationsResponse>();

            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    results.Add(new UnmanagedWorkstationsResponse(dr));
                }
            }
            string xml = XMLBuilder.BuildUnmanagedWorkstationsMessage(results);
            _logger.Debug("XML before transforming: " + xml);
            xml = Transform(xml, MessageTypes.UnmanagedWorkstationsMsg.ToString(), analyzer.XslFormat);
            return xml;
        }

        public static string ProcessStatisticsRequest(XmlAnalyzer analyzer)
        {
            // Both figures use the request's StartTime and EndTime, with no server or product
            // filter.
            StatisticsRequest req = analyzer.GetStatisticsRequest();
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);

            int numOfUsers = DAL.GetNumOfActiveUsers(da, req.StartTime, req.EndTime);
            // The value is passed to BuildStatisticsMessage exactly as DAL returns it.
            double efficiency = DAL.GetEfficiencyPercent(da, req.StartTime, req.EndTime);

            string xml = XMLBuilder.BuildStatisticsMessage(numOfUsers, efficiency);
            xml = Transform(xml, MessageTypes.StatisticsMsg.ToString(), analyzer.XslFormat);
            return xml;
        }

        public static string ProcessUsersListRequest(XmlAnalyzer analyzer)
        {
            UsersListRequest req = analyzer.GetUsersListRequest();
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);
            List<UserResponse> results = new List<UserResponse>();

            // The list comes from GetUsersList with only the data access object; no field of req
            // is passed.
            DataTable dt = DAL.GetUsersList(da);
            // Each handler that maps table rows treats a null table as no rows, so an empty
            // message is still produced.
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    results.Add(new UserResponse(dr));
                }
            }
            string xml = XMLBuilder.BuildUsersListMessage(results);
            xml = Transform(xml, MessageTypes.UsersListMsg.ToString(), analyzer.XslFormat);
            return xml;
        }

        public static string ProcessUserUsageRequest(XmlAnalyzer analyzer)
        {
            UserUsageRequest req = analyzer.GetUserUsageRequest();
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);
            List<UserUsageResponse> results = new List<UserUsageResponse>();

            // Filtered by the request's user name and time range; each row is mapped by the
            // UserUsageResponse constructor.
            DataTable dt = DAL.GetUserUsage(da, req.UserName, req.StartTime, req.EndTime);
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    results.Add(new UserUsageResponse(dr));
                }
            }
            string xml = XMLBuilder.BuildUserUsageMessage(results);
            xml = Transform(xml, MessageTypes.UserUsageMsg.ToString(), analyzer.XslFormat);
            return xml;
        }

        public static string ProcessActiveUsersListRequest(XmlAnalyzer analyzer)
        {
            ActiveUsersListRequest req = analyzer.GetActiveUsersListRequest();
            string dbLocation = Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(dbLocation);
            List<ActiveUser> results = new List<ActiveUser>();

            // Active users are those DAL returns for the request's time range, one ActiveUser per
            // row.
            DataTable dt = DAL.GetActiveUsersList(da, req.StartTime, req.EndTime);
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    results.Add(new ActiveUser(dr));
                }
            }
            string xml = XMLBuilder.BuildActiveUsersListMessage(results);
            xml = Transform(xml, MessageTypes.ActiveUsersListMsg.ToString(), analyzer.XslFormat);
            return xml;
        }
        #endregion Public Methods
    }
}
