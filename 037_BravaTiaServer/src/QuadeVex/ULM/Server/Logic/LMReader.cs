/*
 * Runs the configured license manager command, reads its standard output line by line and keeps
 * the result as two static snapshots: a dictionary of licensed products keyed by name and a list
 * of current checkouts. ReadLM starts the process and passes its output to AnalyzeLMOutput. That
 * method sends each "Users of" header to AnalyzeLicensedProduct and each later line containing
 * "start" to AnalyzeProductInUse, attaching the checkout to the latest header. Each checkout's
 * error counter is copied from the matching entry of the previous snapshot, so counts raised by
 * LMUtils survive across reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Resources;
using log4net;
using QuadeVex.ULM.Server.VO;
using QuadeVex.ULM.Server.Properties;

namespace QuadeVex.ULM.Server.Logic
{
    public static class LMReader
    {
        #region private properties
        
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ULM_Services));



        /// <summary>
        /// Both collections stay null until the first parse and are replaced with new instances on
        /// each parse, so a reference taken earlier keeps pointing at the older snapshot.
        /// </summary>
        private static Dictionary<String, LicensedProduct> _licensedProducts;
        private static List<ProductInUse> _productsInUse;
        #endregion
        
        
        #region puplic methods

        /// <summary>
        /// Runs the license manager
        /// </summary>
        public static void ReadLM()
        {
            string fileName = Settings.Default.lm_fileName;
            string lmPath = Settings.Default.lm_path;
            string arguments = Settings.Default.lm_arguments;
            try
            {
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("Reading license manager data.\r\n" +
                        "License manager command line: " + lmPath + @"\" + fileName + " " + arguments);
                }

                // Shell execution is turned off because standard output can only be redirected
                // when the process is started directly; no console window is shown.
                Process proc = new Process();
                proc.StartInfo.WorkingDirectory = lmPath;
                proc.StartInfo.FileName = lmPath + @"\" + fileName;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                System.IO.StreamReader sr = proc.StandardOutput;
                // Parsing reads until the process closes its output, so this call does not return
                // before the license manager has finished writing.
                AnalyzeLMOutput(sr);
            }
            catch (Exception sysEx)
            {
                // Any failure, including a missing executable, is logged and swallowed. A failure
                // before parsing begins leaves the previous snapshots in place; a failure during
                // parsing leaves the partly filled new ones.
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("ERROR reading license manager data.\r\n" +
                        "License manager command line: " + lmPath + @"\" + fileName + " " + arguments, sysEx);
                }
            }

        }
        #endregion

         
        
        #region private methods
        /// <summary>
        /// Analyzing the data returned from the lm process
        /// </summary>
         /// <param name="sr">
        /// System.IO.StreamReader object containing the data returned from the lm process
        /// </param>
        private static void AnalyzeLMOutput(System.IO.StreamReader sr)
        {
            string currStr;
            string retStr = "";
            LicensedProduct currProduct = null;
            _licensedProducts = new Dictionary<string,LicensedProduct>();
            // The previous list is kept only to copy error counters onto matching checkouts; it is
            // null on the first run.
            List<ProductInUse> oldProductsInUse = _productsInUse;
            
            _productsInUse = new List<ProductInUse>();

            while ((currStr = sr.ReadLine()) != null)
            {
                retStr += currStr + "\r\n";
                // A header line opens a new product section; every later checkout line belongs to
                // it until the next header.
                if (currStr.StartsWith("Users of"))
                {
                    currProduct = AnalyzeLicensedProduct(currStr);
                    // A header that fails to parse sets currProduct to null, so checkout lines up
                    // to the next valid header are logged and dropped. A repeated product name is
                    // logged and the first entry stays in the dictionary.
                    if (currProduct == null || !_licensedProducts.ContainsKey(currProduct.Name))
                    {
                        if (currProduct != null)
                        {
                            _licensedProducts.Add(currProduct.Name, currProduct);
                        }
                        else
                        {
                            _logger.Error("Output so far:\r\n" + retStr);
                        }
                    }
                    else
                    {
                        _logger.Error("Product " + currProduct.Name + " appears more than once in licenses output. Output so far:\r\n" + retStr);
                    }
                }
                else
                {
                    // Any other line containing "start" is treated as a checkout line; lines
                    // without it, such as blank or summary lines, are ignored.
                    if (currStr.IndexOf("start") > -1)
                    {
                        _logger.Info("Product in use located: " + (currProduct != null ? currProduct.Name : ""));
                        ProductInUse productInUse = AnalyzeProductInUse(currStr);
                        // A checkout is kept only when it parsed and a header has been seen; it
                        // then adds one to that product's NoOfLicensesInUse.
                        if (productInUse != null && currProduct != null)
                        {
                            productInUse.Product = currProduct;
                            // Carrying the counter over lets detections on successive reads
                            // accumulate instead of restarting at zero.
                            productInUse.ErrorsCounter = GetOldProductInUseErrors(oldProductsInUse, productInUse);
                            currProduct.NoOfLicensesInUse += 1;
                            _productsInUse.Add(productInUse);
                        }
                        else
                        {
                            _logger.Error("Output so far:\r\n" + retStr);
                        }
                    }
                }
            }
            sr.Close();
        }

        /// <summary>
        /// Returns the error counter of the first previous checkout with the same product name,
        /// user, port and computer, or 0 when there was no previous snapshot or no match; handle
        /// and start time are not compared.
        /// </summary>
        private static int GetOldProductInUseErrors(List<ProductInUse> oldList, ProductInUse newProduct)
        {
            int oldErrorsNo = 0;
            if (oldList != null)
            {
                foreach (ProductInUse oldProduct in oldList)
                {
                    if (oldProduct.Product.Name == newProduct.Product.Name &&
                        oldProduct.UserName == newProduct.UserName &&
                        oldProduct.Port == newProduct.Port &&
                        oldProduct.ComputerName == newProduct.ComputerName)
                    {
                        oldErrorsNo = oldProduct.ErrorsCounter;
                        break;
                    }
                }
            }
            return oldErrorsNo; 
        }

        /// <summary>
        /// Parsing the product line. The product line contains information about the license type
        /// and number of licences available  and in use.
        /// </summary>
        /// <param name="productLine">The line containing the product description</param>
        /// <returns>LicensedProduct instance that represents the product line</returns>
        private static LicensedProduct AnalyzeLicensedProduct(string productLine)
        {
            try
            {
                // For a header such as "Users of X:  (Total of 4 licenses issued;  Total of 1
                // license in use)" the name is the text between "Users of " and the first colon,
                // "X".
                int startIndex = "Users of ".Length;
                int endIndex = productLine.IndexOf(":");
                String productName = productLine.Substring(startIndex, endIndex - startIndex);

                // Only the first "Total of" and the first " license" are used, so the number taken
                // is the first count, 4 in the example. A line missing any marker makes Substring
                // or Convert throw, which is logged below and returns null.
                startIndex = productLine.IndexOf("Total of ") + "Total of ".Length;
                endIndex = productLine.IndexOf(" license");
                String totalNumberString = productLine.Substring(startIndex, endIndex - startIndex);
                int noOfLicenses = Convert.ToInt32(totalNumberString.Trim());

                return new LicensedProduct(productName, noOfLicenses);
            }
            catch(Exception _exception)
            {
                _logger.Error("Error analyzing line: " + productLine, _exception);
                return null;
            }
        }

        /// <summary>
        /// Parsing the product in user line. The product line contains information about the user name
        /// for whom the license is in use, the computer name, password, license server, and connection used. 
        /// </summary>
        /// <param name="productLine">
        /// the line representing the product in use by a user
        /// </param>
        /// <returns>the ProductInUse object that represents the productLine</returns>
        private static ProductInUse AnalyzeProductInUse(string productLine)
        {
            try
            {
                //[USER]  [HOSTNAME] [PASSWD]          [Licence server]                [port] [Application Handle] start [starting time]
                //user1    HOST1   (v7.3) (licserver/27001 100), start Thu 3/25 9:42

                productLine = productLine.Trim();
                // Fields are cut by position from a line like the sample above: the text up to the
                // first space is the user, "user1", and the next two tokens, skipping runs of
                // spaces, are the computer name "HOST1" and passwd "(v7.3)".
                int indexStart = 0;
                int indexEnd = productLine.IndexOf(" ");
                
                string userName = productLine.Substring(indexStart , indexEnd - indexStart);
                
                indexStart = indexEnd + 1;
                while (productLine[indexStart] == ' ') indexStart++;
                indexEnd = productLine.IndexOf(" " , indexStart);
                string computerName = productLine.Substring(indexStart, indexEnd - indexStart);

                indexStart = indexEnd + 1;
                while (productLine[indexStart] == ' ') indexStart++;
                indexEnd = productLine.IndexOf(" ", indexStart);
                string passwd = productLine.Substring(indexStart, indexEnd - indexStart);

                // The handle is the last token before ", start" with its closing parenthesis
                // removed: "100)" gives "100".
                indexEnd = productLine.IndexOf(", start");
                indexStart = productLine.Substring(0, indexEnd).LastIndexOf(" ") + 1;
                indexEnd = productLine.IndexOf(")", indexStart);

                string handle = productLine.Substring(indexStart, indexEnd - indexStart);

                // The port is the text after the last "/" before the handle, up to the next space,
                // "27001"; indexStart then points at its first character.
                indexStart = productLine.Substring(0, indexStart).LastIndexOf("/") + 1;
                indexEnd = productLine.IndexOf(" " , indexStart);
                string port = productLine.Substring(indexStart, indexEnd - indexStart);

                // The license server runs from just after the last "(" in the line to just before
                // the "/", giving "licserver".
                indexEnd = indexStart - 1;
                indexStart = productLine.LastIndexOf("(") + 1;
                string licenseServer = productLine.Substring(indexStart , indexEnd - indexStart);

                // The start time is everything after the first "start" and one following
                // character, "Thu 3/25 9:42" in the sample.
                indexStart = productLine.IndexOf("start") + "start".Length + 1;
                string dateTimeStr = productLine.Substring(indexStart);
                DateTime startingDate = DateTime.MinValue;
                try
                {
                    // The pattern names a weekday, month, day, hour and minute but no year. When
                    // the text does not match, the warning is logged and StartingDate stays
                    // DateTime.MinValue instead of failing the whole line.
                    System.Globalization.DateTimeFormatInfo dtf = new System.Globalization.DateTimeFormatInfo();
                    dtf.FullDateTimePattern = "ddd M/d H:m";
                    startingDate = DateTime.ParseExact(dateTimeStr, dtf.FullDateTimePattern, dtf);
                }
                catch 
                {
                    _logger.Warn("Can't format date time: " + dateTimeStr);
                }

                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("userName: " + userName + "  computerName: " + computerName
                        + "  license server name: " + licenseServer + "  port: " + port
                        + "  handle: " + handle + "  startingDate: " + startingDate.ToString("G"));
                }
                return new ProductInUse(userName, computerName, passwd, licenseServer, port, handle, startingDate);
            }
            catch(Exception _exception)
            {
                // Any exception while cutting fields, such as a missing separator, ends here and
                // yields null, which the caller logs with the output read so far.
                _logger.Error("Error analyzing line: " + productLine, _exception);
                return null;
            }
        }
        #endregion
        
        
        #region public properties
        /// <summary>
        /// Both properties return the current collection instances without copying; they are null
        /// until a parse has run.
        /// </summary>
        public static Dictionary<String, LicensedProduct> LicensedProducts
        {
            get { return _licensedProducts; }
        }

        public static List<ProductInUse> ProductsInUse
        {
            get { return _productsInUse; }
        }
        #endregion

        


    }
}
