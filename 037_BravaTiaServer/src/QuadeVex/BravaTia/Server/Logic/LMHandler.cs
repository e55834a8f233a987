/*
 * Collects license-manager usage into a Firebird database. ReadLM gets the status text, either by
 * running the configured executable with an lmstat command or, for test server names, from a
 * prepared text file, and passes the stream to AnalyzeLMOutput. That loop sorts each line with
 * GetFlexLMLineType and carries state from line to line: status date, server and port, vendor, the
 * current product, its database ID and a count of its in-use lines. Each product line writes the
 * product to the inventory table, and the in-use lines after it are stored against that product's
 * ID. When the next product starts, or the input ends, the count updates the daily, weekly and
 * monthly peak statistics, so server, vendor and status lines must come before the product lines
 * that use them.
 */
using System;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.IO;
using QuadeVex.BravaTia.Server.VO;
using QuadeVex.BravaTia.Server.Data;
using QuadeVex.BravaTia.Server.Enums;

namespace QuadeVex.BravaTia.Server.Logic
{
    /// <summary>
    /// Holds the license-manager connection details given at construction, and ReadLM is its only
    /// public entry point; every other method is a step of that one pass.
    /// </summary>
    class LMHandler
    {
        /// <summary>
        /// Shared by all instances; most log text is built only when the matching level is enabled.
        /// </summary>
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LMHandler));
        /// <summary>
        /// Executable name, joined to _lmFilePath with a backslash to form the full path of the
        /// program that is run.
        /// </summary>
        private string _lmFileName;
        /// <summary>
        /// Folder of the executable, also used as the process working directory.
        /// </summary>
        private string _lmFilePath;
        /// <summary>
        /// Server name and port used to build the lmstat command and the test-file name; port -1
        /// drops the port from the command.
        /// </summary>
        private ServerPort _serverNamePort;

        /// <summary>
        /// Stores the values unchanged and does no checks, so a bad path or server only shows up
        /// when ReadLM runs.
        /// </summary>
        public LMHandler(string lmServerName, int lmServerPort, string lmFileName, string lmFilePath)
        {
            _lmFileName = lmFileName;
            _lmFilePath = lmFilePath;
            _serverNamePort = new ServerPort(lmServerName, lmServerPort);
        }

        public void ReadLM()
        {
            // The target is written as port@server, for example server lic01 and port 27000 give
            // "lmstat -a -c 27000@lic01", while port -1 gives "lmstat -a -c @lic01". The command
            // is built before the try block so the catch can log it too.
            String lmCommand = "lmstat -a -c " + (_serverNamePort.Port == -1 ? "" : _serverNamePort.Port.ToString()) + "@" + _serverNamePort.ServerName;
            try
            {
                // Both branches set this reader, and AnalyzeLMOutput closes it when it has read to
                // the end.
                StreamReader sr = null;
                
                //for regular lm
                if (!_serverNamePort.ServerName.StartsWith("jalderen_test"))
                {
                    // The command line is logged in the same form that the error handler below
                    // uses, so a success entry and a failure entry can be compared directly.
                    if (_logger.IsInfoEnabled)
                    {
                        StringBuilder loggingText = new StringBuilder("Reading license manager data.\r\n");
                        loggingText.Append("License manager command line: ");
                        loggingText.Append(_lmFilePath);
                        loggingText.Append("\\");
                        loggingText.Append(_lmFileName);
                        loggingText.Append(" ");
                        loggingText.Append(lmCommand);                        
                        _logger.Info(loggingText.ToString());
                    }
                    DateTime start = DateTime.Now;

                    // The process object is never waited on here; its output is consumed later
                    // through sr, line by line.
                    Process proc = new Process();
                    proc.StartInfo.WorkingDirectory = _lmFilePath;
                    proc.StartInfo.FileName = _lmFilePath + "\\" + _lmFileName;
                    proc.StartInfo.Arguments = lmCommand;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.StartInfo.RedirectStandardOutput = true;
                    // Standard output can only be redirected when shell execution is off, so this
                    // setting and RedirectStandardOutput must stay together.
                    proc.StartInfo.UseShellExecute = false;

                    // Start throws if the executable is missing, and the catch below logs and
                    // absorbs that exception.
                    proc.Start();
                    sr = proc.StandardOutput;
                    // Output has not been read yet at this point, so the logged time covers only
                    // launching the process, not the tool's whole run.
                    TimeSpan execTime = DateTime.Now.Subtract(start);

                    _logger.Info("Execution time: " + execTime.ToString());
                }
                //for debug of the application only
                else
                {
                    // Any server name starting with "jalderen_test" reads a prepared text file instead
                    // of running the tool, e.g. server "jalderen_test1", port 27000 gives
                    // C:\temp\jalderen_test1_27000.txt.
                    string inputFile = @"C:\temp\" + _serverNamePort.ServerName + "_" + _serverNamePort.Port.ToString() + ".txt";
                    if (_logger.IsInfoEnabled)
                    {
                        StringBuilder loggingText = new StringBuilder("Reading demo data from license manager.\r\n");
                        loggingText.Append("Demo license file: ");
                        loggingText.Append(inputFile);
                        _logger.Info(loggingText.ToString());
                    }
                    // A missing test file makes this constructor throw, and the exception ends up
                    // in the catch below like any other read failure.
                    sr = new StreamReader(inputFile);
                }

                AnalyzeLMOutput(sr);
            }
            catch (Exception ex)
            {
                // Nothing is rethrown, so the caller of ReadLM cannot tell whether data was read;
                // failures show only in the error log.
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder loggingError = new StringBuilder("ERROR reading license manager data.\r\n");
                    loggingError.Append("License manager command line: ");
                    loggingError.Append(_lmFilePath);
                    loggingError.Append("\\");
                    loggingError.Append(_lmFileName);
                    loggingError.Append(" ");
                    loggingError.Append(lmCommand);

                    _logger.Error(loggingError.ToString(), ex);
                }
            }
        }

        /// <summary>
        /// Single pass over the output stream. Each classified line either updates carried state or
        /// writes to the database, and lines classed as Other fall through the switch untouched.
        /// Statistics for a product are written only when the next product line appears, or after
        /// the loop for the last product, because the in-use count is final only then.
        /// </summary>
        private void AnalyzeLMOutput(StreamReader sr)
        {
            string line;
            string totalLMOutput = "";
            
            LicensedProduct currentProduct = null;
            // -1 means no product ID is known; UpdateProductInUseInDB refuses to store usage lines
            // while this value is -1.
            long currentLicensedProductDBID = -1;

            ServerPort licenseServerDetails = null;
            string vendor = "";
            int numberOfLicensesInUse = 0;

            // Used only if no status-date line comes before a product's statistics are written.
            DateTime currentStatusDate = DateTime.Now;
            // Works on each line as it is read, so the database writes happen while the tool's
            // output is still being read.
            while( (line = sr.ReadLine()) != null)
            {
                totalLMOutput += line + "\r\n";
                FlexLMLineType lineType = GetFlexLMLineType(line);
                switch (lineType)
                {
                    // The parsed date replaces the current one, and every later statistics write
                    // uses it.
                    case FlexLMLineType.StatusDate:
                        currentStatusDate = AnalyzeStatusDate(line);
                        break;
                    case FlexLMLineType.ServerPort:
                        // May become null if the line cannot be parsed; each later product line
                        // then fails to parse and is not stored.
                        licenseServerDetails = AnalyzeServerPort(line);
                        break;
                    case FlexLMLineType.VendorDaemonUp:
                    case FlexLMLineType.VendorDaemonDown:
                        // Both daemon up and daemon down lines set the vendor, and it stays in
                        // force for every product line after it until the next daemon line.
                        vendor = AnalyzeVendorName(line);
                        break;
                    case FlexLMLineType.LicensedProduct:
                        // Flushes the product that just ended. Products with zero users write no
                        // statistics, so their peak rows are neither created nor raised.
                        if (currentProduct != null && numberOfLicensesInUse > 0)
                        {
                            UpdateStatistics(currentProduct, currentStatusDate, numberOfLicensesInUse);
                        }
                        // Reset before the new product so counts never carry from one product to
                        // the next.
                        numberOfLicensesInUse = 0;
                        currentProduct = AnalyzeLicensedProduct(line, vendor, licenseServerDetails);
                        // The returned ID links the following in-use lines to this product; it is
                        // -1 when the product could not be parsed or stored.
                        currentLicensedProductDBID = UpdateLicensedProductInDB(currentProduct);
                        break;
                    case FlexLMLineType.LicenseInUse:
                        _logger.Info("Product in use located: " + currentProduct.Name);
                        // Counted before parsing, so a usage line that fails to parse still raises
                        // the peak level even though it writes no row.
                        numberOfLicensesInUse++;
                        ProductInUse prodInUse = AnalyzeProductInUse(line);
                        UpdateProductInUseInDB(prodInUse, currentLicensedProductDBID);
                        break;
                }
            }

            // The last product has no later product line to trigger its flush, so the same check
            // is repeated here.
            if (currentProduct != null && numberOfLicensesInUse > 0)
            {
                UpdateStatistics(currentProduct, currentStatusDate, numberOfLicensesInUse);
            }

            // Closing the reader also closes the redirected process output when the data came from
            // the tool.
            sr.Close();
        }

        /// <summary>
        /// Tests the patterns in a fixed order and the first match wins. For example, a line that
        /// contains ": UP " is a vendor line even if it also contains "start", and any line not
        /// starting with "Users of" that contains "start" anywhere is taken as a usage line.
        /// Reordering the tests changes how lines are classed.
        /// </summary>
        private FlexLMLineType GetFlexLMLineType(string outputLine)
        {
            // Lines that match none of the patterns stay Other, and AnalyzeLMOutput ignores them.
            FlexLMLineType lineType = FlexLMLineType.Other;
            if (outputLine.IndexOf(": UP ") > -1)
            {
                lineType = FlexLMLineType.VendorDaemonUp;
            }
            else if (outputLine.StartsWith("Users of"))
            {
                lineType = FlexLMLineType.LicensedProduct;
            }
            else if (outputLine.IndexOf("start") > -1)
            {
                lineType = FlexLMLineType.LicenseInUse;
            }
            else if (outputLine.IndexOf("License server status:") > -1)
            {
                lineType = FlexLMLineType.ServerPort;
            }
            else if (outputLine.IndexOf("The desired vendor daemon is down") > -1)
            {
                lineType = FlexLMLineType.VendorDaemonDown;
            }
            else if (outputLine.IndexOf("Flexible License Manager status on") > -1)
            {
                lineType = FlexLMLineType.StatusDate;
            }

            return lineType;
        }
        
        // handle input date from lmstat tool and convert it into a DateTime datatype
        private DateTime AnalyzeStatusDate(string productLine)
        {
            // Falls back to the current time when the prefix cannot be cut off; a text that fails
            // to parse also yields the current time, through ConvertDateString.
            DateTime datetime = DateTime.Now;
            try
            {
                string statusDateText = "Flexible License Manager status on ";
                // Everything after the fixed prefix, including the trailing space, is treated as
                // the date text.
                int pos1 = statusDateText.Length;

                // cut relevant clause
                string datetimeString = productLine.Substring(pos1);

                // convert to datetime
                datetime = this.ConvertDateString(datetimeString);
                // Logs the raw text beside the parsed value so a silent fallback to the current
                // time can be spotted.
                _logger.Info(datetimeString + " was converted to " + datetime.ToString("G"));
            }
            catch (Exception ex)
            {
                _logger.Error("Error analyzing line: " + productLine, ex);
            }
            return datetime;
        }

        /// <summary>
        /// Expects the abbreviated weekday, month/day/four-digit year and hour:minute. The
        /// single-letter M, d, H and m accept one or two digits. A new DateTimeFormatInfo is not
        /// tied to the machine culture, so English weekday names are expected. Any mismatch,
        /// including trailing text, is logged as a warning and returns the current time.
        /// </summary>
        private DateTime ConvertDateString(string dateString)
        {
            DateTime parsedDate = DateTime.Now;
            try
            {
                //construct valid DateTimeFormat
                System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
                // ParseExact below is given the format string directly, so parsing follows that
                // argument.
                dtfi.FullDateTimePattern = "ddd M/d/yyyy H:m";

                //convert date/time string to date/time
                parsedDate = DateTime.ParseExact(dateString, "ddd M/d/yyyy H:m", dtfi);


            }
            catch
            {
                _logger.Warn("Can't format date time: " + dateString);
            }
            return parsedDate;
        }

        /// <summary>
        /// Returns the trimmed text before the first colon, for example "vendord: UP v11" gives
        /// "vendord". A line with no colon makes IndexOf return -1, Substring throws, and the
        /// vendor becomes an empty string.
        /// </summary>
        private string AnalyzeVendorName(string productLine)
        {
            try
            {
                productLine = productLine.Trim();
                //Means this is a vendor name line
                int startLocation = productLine.IndexOf(":");
                string vendor = productLine.Substring(0, startLocation).Trim();
                
                return vendor;
            }
            catch (Exception e)
            {
                _logger.Error("Error analyzing line: " + productLine, e);
                return "";
            }
        }

        /// <summary>
        /// Expects "License server status: port@server". For example, "License server status:
        /// 27000@lic01" gives port 27000 and server "lic01". Everything after the first @ becomes
        /// the server name. A missing @ or a port that is not a number returns null.
        /// </summary>
        private ServerPort AnalyzeServerPort(string productLine)
        {
            try
            {
                int currLocation = "License server status: ".Length;
                int endLocation = productLine.IndexOf("@", currLocation);
                // Convert.ToInt32 accepts surrounding spaces but throws on any other text, which
                // sends the method to its null return.
                int port = Convert.ToInt32(productLine.Substring(currLocation, endLocation - currLocation));

                currLocation = endLocation + 1;
                string serverName = productLine.Substring(currLocation);

                if (_logger.IsInfoEnabled)
                {
                    StringBuilder loggingText = new StringBuilder("License server: ");
                    loggingText.Append(serverName);
                    loggingText.Append("    port: ");
                    loggingText.Append(port.ToString());

                    _logger.Info(loggingText.ToString());
                }
                return new ServerPort(serverName, port);
            }
            catch (Exception e)
            {
                _logger.Error("Error analyzing line: " + productLine, e);
                return null;
            }
        }

        /// <summary>
        /// Product name is the text between "Users of " and the first colon. The total is the text
        /// between the first "Total of " and the first " license". For example, "Users of featA:
        /// (Total of 10 licenses issued;  Total of 2 licenses in use)" gives featA and 10. Server
        /// name and port come from the parsed status line, not from the constructor.
        /// </summary>
        private LicensedProduct AnalyzeLicensedProduct(string productLine, string vendor, ServerPort serverDetails)
        {
            try
            {
                //cut out the 'Users of ' bit and the total number of licenses

                int startLocation = "Users of ".Length;
                int endLocation = productLine.IndexOf(":");
                string productName = productLine.Substring(startLocation, endLocation - startLocation);

                // First occurrences are used, so the issued total is read and the in-use total
                // later on the line is ignored.
                startLocation = productLine.IndexOf("Total of ") + "Total of ".Length;
                endLocation = productLine.IndexOf(" license");
                string totalNumberString = productLine.Substring(startLocation, endLocation - startLocation);
                int totalNumber = Convert.ToInt32(totalNumberString.Trim());

                if (_logger.IsInfoEnabled)
                {
                    StringBuilder loggingText = new StringBuilder("Licensed product: ");
                    loggingText.Append(productName);
                    loggingText.Append(".    vendor:");
                    loggingText.Append(vendor);
                    loggingText.Append(".    Total number:");
                    loggingText.Append(totalNumber.ToString());

                    _logger.Info(loggingText.ToString());
                }
                // A null serverDetails throws here, and the catch turns that into a null product,
                // which UpdateLicensedProductInDB skips.
                return new LicensedProduct(serverDetails.ServerName, serverDetails.Port, vendor, productName, totalNumber);
            }
            catch (Exception e)
            {
                _logger.Error("Error analyzing line: " + productLine, e);
                return null;
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal, for example it's
        /// becomes it''s; null stays null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Looks up the open inventory row, one whose DATE_TO is null, for the product's vendor,
        /// server and name. With exactly one match, a changed quantity, vendor or server closes
        /// that row with today's date and inserts a fresh one; otherwise it only sets UPDATE_FLAG.
        /// With no match it inserts a row. It returns the matched row's ID in the one-row case,
        /// even when a new row was inserted, and the new ID in the no-row case. It returns -1 for a
        /// null product, a null table, several matches or any exception.
        /// </summary>
        private long UpdateLicensedProductInDB(LicensedProduct product)
        {
            long productDBID = -1;
            try
            {
                if (product != null)
                {
                    String db_location = Properties.Settings.Default.db_location;
                    iDataAccess da = new FirebirdDataAccess(db_location);

                    // The lookup is built from quoted literals, so every text value must go
                    // through EscapeSqlLiteral first.
                    StringBuilder sqlSelect = new StringBuilder("SELECT ID, VENDOR, SERVER, QUANTITY FROM JALDEREN_LICENSE_INVENTORY WHERE ");
                    sqlSelect.Append("VENDOR='");
                    sqlSelect.Append(EscapeSqlLiteral(product.Vendor));
                    sqlSelect.Append("' AND SERVER ='");
                    sqlSelect.Append(EscapeSqlLiteral(product.ServerName));
                    sqlSelect.Append("' AND NAME ='");
                    sqlSelect.Append(EscapeSqlLiteral(product.Name));
                    sqlSelect.Append("' AND DATE_TO IS NULL");
                    DataTable dt = da.SelectDB(sqlSelect.ToString());
                    if (dt != null)
                    {
                        //if there is one and only one row
                        if (dt.Rows.Count == 1)
                        {
                            // Unboxing with (int) requires the columns to come back as 32-bit
                            // integers; any other type throws and the method returns -1.
                            int dbID = (int)dt.Rows[0]["ID"];
                            string prevVendor = (string)dt.Rows[0]["VENDOR"];
                            string prevServer = (string)dt.Rows[0]["SERVER"];
                            int quantity = (int)dt.Rows[0]["QUANTITY"];
                            productDBID = dbID;
                            //need to update an encoding or quantity change
                            if (quantity != product.TotalNoOfLicense || prevVendor != product.Vendor || prevServer != product.ServerName)
                            {
                                String[] updateColumns = {"DATE_TO"};
                                // Dates go to the data layer as strings in the general format of
                                // the current culture.
                                String[] updateValues = { DateTime.Today.ToString("G") };
                                String whereClause = "WHERE ID=" + dbID.ToString();
                                // The row is closed before the insert, so at most one matching row
                                // has DATE_TO null at a time.
                                da.UpdateDB("JALDEREN_LICENSE_INVENTORY", updateColumns, updateValues, whereClause);
                                //insert new row to the table with the correct number of license.
                                InsertLicensedProductToDB(da, product);
                            }
                            //no change
                            else
                            {
                                String[] updateColumns = {"UPDATE_FLAG"};
                                String[] updateValues = {"1"};
                                String whereClause = "WHERE ID=" + dbID.ToString();
                                da.UpdateDB("JALDEREN_LICENSE_INVENTORY", updateColumns, updateValues, whereClause);
                            }
                        }
                        //no row
                        else if (dt.Rows.Count == 0)
                        {
                            // Only in this branch does the caller get the newly generated ID.
                            productDBID = InsertLicensedProductToDB(da, product);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Resetting to -1 stops the caller from storing usage lines against a partly
                // processed product.
                productDBID = -1;
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder loggingError = new StringBuilder("Error updating license in db table JALDEREN_LICENSE_INVENTORY. Product: ");
                    loggingError.Append(product.Name);
                    loggingError.Append(" Vendor: ");
                    loggingError.Append(product.Vendor);
                    loggingError.Append(" on Server: ");
                    loggingError.Append(product.ServerName);
                    loggingError.Append(" Port: ");
                    loggingError.Append(product.Port);
                    loggingError.Append(" Total number of lienses: ");
                    loggingError.Append(product.TotalNoOfLicense.ToString());
                    _logger.Error(loggingError.ToString(), ex);
                }
            }
            return productDBID;            
        }

        /// <summary>
        /// Takes the next value from the GEN_LICENSE_ID generator before inserting, so the ID is
        /// known and can be returned. DATE_TO is left unset, so the new row counts as the open row
        /// in later lookups.
        /// </summary>
        private long InsertLicensedProductToDB(iDataAccess da, LicensedProduct product)
        {
            long generatedID = da.SelectSequence("GEN_LICENSE_ID");

            String[] insertColNames ={"ID", "VENDOR", "SERVER", "PORT", "NAME", "QUANTITY", "DATE_FROM"};
            String[] insertColValues = {generatedID.ToString(), product.Vendor, product.ServerName, product.Port.ToString(), 
                                            product.Name, product.TotalNoOfLicense.ToString(), DateTime.Now.ToString("G")};
            da.InsertDB("JALDEREN_LICENSE_INVENTORY", insertColNames, insertColValues);

            return generatedID;
        }

        /// <summary>
        /// Splits a trimmed usage line such as "user1 pc1 pc1 (v1.0) (lic01/27000 101), start" plus
        /// a time. The first three space-separated tokens become the user, the computer and passwd.
        /// The token after the last space before ", start", up to ")", becomes the handle 101. The
        /// text after the last "/" up to the next space becomes port 27000. The text after the last
        /// "(" up to that "/" becomes the server lic01.
        /// </summary>
        private ProductInUse AnalyzeProductInUse(string productLine)
        {
            try
            {
                productLine = productLine.Trim();
                int endLocation = productLine.IndexOf(" ");
                string userName = productLine.Substring(0, endLocation);

                int startLocation = endLocation + 1;
                endLocation = productLine.IndexOf(" ", startLocation);
                string computerName = productLine.Substring(startLocation, endLocation - startLocation);

                startLocation = endLocation + 1;
                endLocation = productLine.IndexOf(" ", startLocation);
                string passwd = productLine.Substring(startLocation, endLocation - startLocation);

                endLocation = productLine.IndexOf(", start");
                // LastIndexOf runs on the text before ", start", so the last token before the
                // comma is found even if the user or host names are long.
                startLocation = productLine.Substring(0, endLocation).LastIndexOf(" ") + 1;
                endLocation = productLine.IndexOf(")", startLocation);
                string handle = productLine.Substring(startLocation, endLocation - startLocation);

                startLocation = productLine.Substring(0, startLocation).LastIndexOf("/") + 1;
                endLocation = productLine.IndexOf(" ", startLocation);
                string port = productLine.Substring(startLocation, endLocation - startLocation);

                // Reuses the position of the "/" found above as the end of the server name.
                endLocation = startLocation - 1;
                // Searches the whole line, so this relies on the server's opening parenthesis
                // being the last one on the line.
                startLocation = productLine.LastIndexOf("(") + 1;
                string licenseServerName = productLine.Substring(startLocation, endLocation - startLocation);

                // Skips "start" and the one character after it; the rest of the line must be the
                // weekday, month/day and hour:minute.
                startLocation = productLine.IndexOf("start") + "start".Length + 1;
                string startTimeString = productLine.Substring(startLocation);
                
                // Stays MinValue if parsing fails, and that value is then stored and compared like
                // any other start time.
                DateTime startTime = DateTime.MinValue;
                try
                {
                    System.Globalization.DateTimeFormatInfo dtfi = new System.Globalization.DateTimeFormatInfo();
                    dtfi.FullDateTimePattern = "ddd M/d H:m";
                    
                    //convert date/time string to date/time
                    startTime = DateTime.ParseExact(startTimeString, "ddd M/d H:m", dtfi);
                }
                catch
                {
                    _logger.Warn("Can't format date time: " + startTimeString);
                }

                if (_logger.IsInfoEnabled)
                {
                    StringBuilder loggingText = new StringBuilder("userName: ");
                    loggingText.Append(userName);
                    loggingText.Append("  computerName: ");
                    loggingText.Append(computerName);
                    loggingText.Append("  passwd: ");
                    // The passwd field is replaced by asterisks in the log; the real value still
                    // goes to the database.
                    loggingText.Append("***");
                    loggingText.Append("  license server name: ");
                    loggingText.Append(licenseServerName);
                    loggingText.Append("  port: ");
                    loggingText.Append(port);
                    loggingText.Append("  handle: ");
                    loggingText.Append(handle);
                    loggingText.Append("  startingDate: ");
                    loggingText.Append(startTime.ToString("G"));
                    _logger.Info(loggingText.ToString());
                }
                return new ProductInUse(userName, computerName, passwd, licenseServerName, port, handle, startTime);
                
            }
            catch (Exception e)
            {
                _logger.Error("Error analyzing line: " + productLine, e);
                return null;
            }
            
        }

        /// <summary>
        /// Skips the line when the product ID is -1, which logs an error, or when the parsed usage
        /// is null, which is silent. It then finds the usage row by product ID, user, host, passwd,
        /// handle and start time. A match only sets UPDATE_FLAG; no match inserts a row. Finally it
        /// adds the host to the unmanaged-workstation table when DAL finds it in neither its
        /// computer check nor its unmanaged check.
        /// </summary>
        private void UpdateProductInUseInDB(ProductInUse prodInUse, long licenseID)
        {
            try
            {
                if (licenseID != -1)
                {
                    if (prodInUse != null)
                    {
                        String db_location = Properties.Settings.Default.db_location;
                        iDataAccess da = new FirebirdDataAccess(db_location);

                        //select existing license
                        StringBuilder sqlSelect = new StringBuilder("SELECT ID FROM JALDEREN_USED_LICENSES WHERE ");
                        sqlSelect.Append("LICENSE_ID=@licenseid AND USER_NAME=@username AND HOSTNAME=@hostname AND PSWD=@pswd AND HANDLE=@handle AND START_TIME=@starttime");

                        string[] paramNames = { "@licenseid", "@username", "@hostname", "@pswd", "@handle", "@starttime" };
                        // The start time uses the same "G" format as InsertUsedProductToDB, so a
                        // row written earlier can be found again by this lookup.
                        string[] paramValues = { licenseID.ToString(), prodInUse.UserName, prodInUse.ComputerName, prodInUse.Password, prodInUse.Handle, prodInUse.StartingDate.ToString("G")};

                        object result = da.SelectScalarParameters(sqlSelect.ToString(), paramNames, paramValues);
                        int dbID = -1;
                        if (result != null)
                        {
                            // A non-null result is unboxed as a 32-bit integer; another type
                            // throws and is only logged.
                            dbID = (int)result;
                        }

                        // Found and not found are told apart by the -1 default, so a row that
                        // really has ID -1 would be treated as missing.
                        if (dbID != -1)
                        {
                            String[] updateColumns = {"UPDATE_FLAG"};
                            String[] updateValues = {"1"};
                            String whereClause = "WHERE ID=" + dbID.ToString();
                            da.UpdateDB("JALDEREN_USED_LICENSES", updateColumns, updateValues, whereClause);
                        }
                        //no row
                        else
                        {
                            InsertUsedProductToDB(da, prodInUse, licenseID);
                        }

                        // Check if the workstation appears in the relevant tables and if not add it to the list of unmanaged machines
                        if (!DAL.ComputerExists(da, prodInUse.ComputerName) && !DAL.WorkstationIsUnmanaged(da, prodInUse.ComputerName))
                        {
                            _logger.Info("Station: " + prodInUse.ComputerName + " is not reported as managed and will be inserted to UNMANAGED WORKSTATIONS table");
                            DAL.InsertToUnmanagedTable(da, prodInUse.ComputerName);
                        }

                    }
                }
                else
                {
                    _logger.Error("Can not update product in DB because license ID is -1");
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled)
                {
                    StringBuilder loggingError = new StringBuilder("Error updating license in db table JALDEREN_USED_LICENSES. Product ID: ");
                    loggingError.Append(licenseID.ToString());
                    loggingError.Append(" On computer: ");
                    // This logging assumes prodInUse is not null; if it were null, this line would
                    // throw from inside the catch.
                    loggingError.Append(prodInUse.ComputerName);
                    loggingError.Append(" User: ");
                    loggingError.Append(prodInUse.UserName);
                    loggingError.Append(" Password: ");
                    loggingError.Append("***");
                    loggingError.Append(" Handle: ");
                    loggingError.Append(prodInUse.Handle);
                    _logger.Error(loggingError.ToString(), ex);
                }
            }
        }

        /// <summary>
        /// Takes the next value from GEN_USE_LICENSE_ID and inserts the usage row with that ID,
        /// linked to the inventory row through LICENSE_ID.
        /// </summary>
        private long InsertUsedProductToDB(iDataAccess da, ProductInUse prodInUse, long licenseID)
        {
            long generatedID = da.SelectSequence("GEN_USE_LICENSE_ID");

            String[] insertColNames = { "ID", "LICENSE_ID", "USER_NAME", "HOSTNAME", "PSWD", "HANDLE", "START_TIME" };
            String[] insertColValues = { generatedID.ToString(), licenseID.ToString(), prodInUse.UserName, prodInUse.ComputerName, 
                                            prodInUse.Password, prodInUse.Handle.ToString(), prodInUse.StartingDate.ToString("G")};
            da.InsertDB("JALDEREN_USED_LICENSES", insertColNames, insertColValues);
            return generatedID;
        }

        /// <summary>
        /// Opens one data-access object and applies the same in-use count to the day, week and
        /// month tables, in that order. Each helper reduces the date to its own period start.
        /// </summary>
        private void UpdateStatistics(LicensedProduct product, DateTime date, int numberOfLicensesInUse)
        {
            String db_location = Properties.Settings.Default.db_location;
            iDataAccess da = new FirebirdDataAccess(db_location);

            UpdateDaysStatistics(da, product, date, numberOfLicensesInUse);
            UpdateWeeksStatistics(da, product, date, numberOfLicensesInUse);
            UpdateMonthsStatistics(da, product, date, numberOfLicensesInUse);
        }

        /// <summary>
        /// Keeps the peak in-use level for each server name, product name and day. With no row it
        /// inserts the count. If a row exists it raises the stored level only when the new count is
        /// higher. For example, a stored 3 and a new count of 5 gives 5, while a new count of 2
        /// leaves 3. The port does not take part in the key.
        /// </summary>
        private void UpdateDaysStatistics(iDataAccess da, LicensedProduct product, DateTime date, int numberOfLicensesInUse)
        {
            //select existing license
            string[] paramNames = { "@licenseserver", "@licensename", "@startTime" };
            // date.Date drops the time, and the SQL casts the parameter to a date, so every run on
            // the same day matches one row.
            string[] paramValues = { product.ServerName, product.Name, date.Date.ToString("G") };

            string sqlSelect = "SELECT LICENSE_LEVEL FROM JALDEREN_STATISTICS_DAYS WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@startTime as date)";
            
            object result = da.SelectScalarParameters(sqlSelect, paramNames, paramValues);
            int levelNumber = -1;
            if (result != null)
            {
                levelNumber = (int)result;
            }

            // -1 marks a missing row; a stored level is never replaced by a lower or equal count.
            if (levelNumber == -1)
            {
                String[] insertColNames = { "LICENSE_SERVER", "LICENSE_NAME", "START_DATE", "LICENSE_LEVEL" };
                String[] insertColValues = { product.ServerName, product.Name, date.Date.ToString("G"), numberOfLicensesInUse.ToString() };
                da.InsertDB("JALDEREN_STATISTICS_DAYS", insertColNames, insertColValues);
            }
            else if(numberOfLicensesInUse > levelNumber)
            {
                sqlSelect = "UPDATE JALDEREN_STATISTICS_DAYS SET LICENSE_LEVEL=@licenselevel WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@starttime as DATE)";
                string[] updateParamNames = { "@licenselevel", "@licenseserver", "@licensename", "@starttime" };
                string[] updateParamValues = {numberOfLicensesInUse.ToString(), product.ServerName, product.Name, date.Date.ToString("G") };

                da.ExecuteSQL(sqlSelect, updateParamNames, updateParamValues);
            }

        }

        /// <summary>
        /// Same peak rule as the daily table, keyed on the week start that
        /// Shared.Tools.FirstDayOfWeek returns for the status date.
        /// </summary>
        private void UpdateWeeksStatistics(iDataAccess da, LicensedProduct product, DateTime date, int numberOfLicensesInUse)
        {
            // Every status date in the same week maps to one start date, so all of that week's
            // runs update a single row.
            date = Shared.Tools.FirstDayOfWeek(date);

            //select existing license
            string[] paramNames = { "@licenseserver", "@licensename", "@startTime" };
            string[] paramValues = { product.ServerName, product.Name, date.Date.ToString("G") };

            string sqlSelect = "SELECT LICENSE_LEVEL FROM JALDEREN_STATISTICS_WEEKS WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@startTime as date)";

            object result = da.SelectScalarParameters(sqlSelect, paramNames, paramValues);
            int levelNumber = -1;
            if (result != null)
            {
                levelNumber = (int)result;
            }

            if (levelNumber == -1)
            {
                String[] insertColNames = { "LICENSE_SERVER", "LICENSE_NAME", "START_DATE", "LICENSE_LEVEL" };
                String[] insertColValues = { product.ServerName, product.Name, date.Date.ToString("G"), numberOfLicensesInUse.ToString() };
                da.InsertDB("JALDEREN_STATISTICS_WEEKS", insertColNames, insertColValues);
            }
            else if (numberOfLicensesInUse > levelNumber)
            {
                sqlSelect = "UPDATE JALDEREN_STATISTICS_WEEKS SET LICENSE_LEVEL=@licenselevel WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@starttime as DATE)";

                string[] updateParamNames = { "@licenselevel", "@licenseserver", "@licensename", "@starttime" };
                string[] updateParamValues = { numberOfLicensesInUse.ToString(), product.ServerName, product.Name, date.Date.ToString("G") };

                da.ExecuteSQL(sqlSelect, updateParamNames, updateParamValues);
            }

        }

        /// <summary>
        /// Same peak rule, keyed on the month start that Shared.Tools.FirstDayOfMonth returns, so
        /// one row per server, product and month holds the highest count seen.
        /// </summary>
        private void UpdateMonthsStatistics(iDataAccess da, LicensedProduct product, DateTime date, int numberOfLicensesInUse)
        {
            date = Shared.Tools.FirstDayOfMonth(date);
            
            //select existing license
            string[] paramNames = { "@licenseserver", "@licensename", "@startTime" };
            string[] paramValues = { product.ServerName, product.Name, date.Date.ToString("G") };

            string sqlSelect = "SELECT LICENSE_LEVEL FROM JALDEREN_STATISTICS_MONTHS WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@startTime as date)";

            object result = da.SelectScalarParameters(sqlSelect, paramNames, paramValues);
            int levelNumber = -1;
            if (result != null)
            {
                levelNumber = (int)result;
            }

            if (levelNumber == -1)
            {
                String[] insertColNames = {"LICENSE_SERVER", "LICENSE_NAME", "START_DATE", "LICENSE_LEVEL"};
                String[] insertColValues = {product.ServerName, product.Name, date.Date.ToString("G"), numberOfLicensesInUse.ToString()};
                da.InsertDB("JALDEREN_STATISTICS_MONTHS", insertColNames, insertColValues);
            }
            else if(numberOfLicensesInUse > levelNumber)
            {
                sqlSelect = "UPDATE JALDEREN_STATISTICS_MONTHS SET LICENSE_LEVEL=@licenselevel WHERE LICENSE_SERVER=@licenseserver AND LICENSE_NAME=@licensename AND START_DATE=CAST(@starttime as DATE)";

                string[] updateParamNames = { "@licenselevel", "@licenseserver", "@licensename", "@starttime" };
                string[] updateParamValues = {numberOfLicensesInUse.ToString(), product.ServerName, product.Name, date.Date.ToString("G") };

                da.ExecuteSQL(sqlSelect, updateParamNames, updateParamValues);
            }

        }

    }
}
