/*
 * Runs checks against the latest LMReader snapshot and acts on their results. A static constructor
 * loads, once per process, an XML map from the product names reported by agents to license manager
 * product names. LocateOrphanLicenses compares each checkout with the products the agent on that
 * computer reports, and LocateDoubleProcesses finds repeated checkouts by one user on one
 * computer. Both raise the ErrorsCounter of affected entries and return the entries to act on, or
 * null. KillProcess runs the license manager's lmremove command to release one checkout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Specialized;
using System.Diagnostics;
using log4net;
using QuadeVex.ULM.Server.VO;
using QuadeVex.ULM.Server.Properties;

namespace QuadeVex.ULM.Server.Logic
{
    public static class LMUtils
    {
        #region private properties
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ULM_Services));

        /// <summary>
        /// Keys are extension names and values lm names; null when the file is missing, cannot be
        /// parsed or has no PRODUCT elements.
        /// </summary>
        private static NameValueCollection _productsEquivalents;
        #endregion

        #region constructor
        static LMUtils()
        {
            // Runs before the first use of any LMUtils member, so later edits to the XML file are
            // not seen by this process.
            _productsEquivalents = ReadProductsXML();
            if (_logger.IsInfoEnabled && _productsEquivalents != null)
            {
                for (int i = 0; i < _productsEquivalents.Count; i++)
                {
                    _logger.Info("Extension Name: " + _productsEquivalents.GetKey(i) +
                        " LM Name: " + _productsEquivalents.GetValues(i)[0]);
                }
            }
        }
        #endregion

        # region private methods
        /// <summary>
        /// reads the products xml file and creates a NameValueCollection of the products with the
        /// extensions names as keys and the lmstat names as the values
        /// </summary>
        /// <returns>the created collection where the keys are the extension names</returns>
        private static NameValueCollection ReadProductsXML()
        {
            NameValueCollection temp = null;
            String productsFileLocation = Settings.Default.products_xml_file_location;
            if (System.IO.File.Exists(productsFileLocation))
            {
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.Load(productsFileLocation);
                }
                catch (XmlException exception)
                {
                    _logger.Error("Could not read products xml file in location: " + productsFileLocation, exception);
                    xmlDoc = null;
                }
                if (xmlDoc != null)
                {
                    XmlNodeList productNodes = xmlDoc.GetElementsByTagName("PRODUCT");
                    if (productNodes != null && productNodes.Count > 0)
                    {
                        temp = new NameValueCollection();
                        for (int i = 0; i < productNodes.Count; i++)
                        {
                            // Every PRODUCT element must carry both lmname and extensionname
                            // attributes; only an XmlException from loading is caught, so other
                            // failures propagate out of the static constructor.
                            String lmstatname = productNodes[i].Attributes["lmname"].Value;
                            String extensionname = productNodes[i].Attributes["extensionname"].Value;
                            // Add appends rather than replaces, so an extension name listed twice
                            // ends up with two values.
                            temp.Add(extensionname, lmstatname);
                        }
                    }
                }
            }
            return temp;
        }

        /// <summary>
        /// wraps a value in quotes so that it is passed to the process as a single argument
        /// </summary>
        private static String QuoteArgument(String value)
        {
            // An empty or null value becomes a pair of quotes so the argument still keeps its
            // position in the command line.
            if (String.IsNullOrEmpty(value))
            {
                return "\"\"";
            }
            // Backslashes directly before a quote are doubled and the quote is escaped, and
            // trailing backslashes are doubled so they cannot escape the closing quote: a"b
            // becomes "a\"b" and x\ becomes "x\\".
            String escaped = Regex.Replace(value, @"(\\*)""", @"$1$1\""");
            escaped = Regex.Replace(escaped, @"(\\+)$", "$1$1");
            return "\"" + escaped + "\"";
        }

        #endregion

        #region puplic methods

        /// <summary>
        /// Returns the single lm name mapped to an extension name. It returns an empty string when
        /// no map was loaded, the name is absent, or the name is mapped more than once.
        /// NameValueCollection compares keys without regard to case by default.
        /// </summary>
        public static String GetProductEquivalentName(String productName)
        {
            String retStr = "";
            if (_productsEquivalents != null)
            {
                String[] temp = _productsEquivalents.GetValues(productName);
                if (temp != null && temp.Length == 1)
                {
                    retStr = temp[0];
                }
            }
            return retStr;
        }

        public static void KillProcess(ProductInUse proc)
        {
            string fileName = Settings.Default.lm_fileName;
            string lmPath = Settings.Default.lm_path;
            string arguments = "";
            string lmRemoveCommand = "";
            try
            {
                // For port 27001, server licserver, product X, computer HOST1 and handle 100 the
                // arguments are: lmremove -c "27001@licserver" -h "X" "HOST1" "27001" "100". Each
                // value is quoted separately so spaces or quotes inside it cannot split or merge
                // arguments.
                arguments = "lmremove -c " + QuoteArgument(proc.Port + "@" + proc.LicenseServerName) + " -h " +
                        QuoteArgument(proc.Product.Name) + " " + QuoteArgument(proc.ComputerName) + " " +
                        QuoteArgument(proc.Port) + " " + QuoteArgument(proc.Handle);
                lmRemoveCommand = lmPath + System.IO.Path.DirectorySeparatorChar + fileName;


                Process removeProcess = new Process();
                removeProcess.StartInfo.WorkingDirectory = lmPath;
                removeProcess.StartInfo.FileName = lmRemoveCommand;
                removeProcess.StartInfo.Arguments = arguments;
                removeProcess.StartInfo.CreateNoWindow = true;
                removeProcess.StartInfo.RedirectStandardOutput = true;
                removeProcess.StartInfo.UseShellExecute = false;
                removeProcess.Start();
                System.IO.StreamReader sr = removeProcess.StandardOutput;
                if (_logger.IsInfoEnabled)
                {
                    _logger.Info("Killed license manager process. Command: " + lmRemoveCommand + " " + arguments +
                        "\r\nLM response: " + sr.ReadToEnd());
                }
            }
            catch (Exception sysEx)
            {
                // Failures to start the command are logged and not rethrown, so callers cannot
                // tell whether the checkout was released.
                if (_logger.IsErrorEnabled)
                {
                    _logger.Error("ERROR killing license manager process. Command: " + lmRemoveCommand + " " + arguments,
                        sysEx);
                }
            }
        }

        /// <summary>
        /// Requires LMReader.ProductsInUse to be non-null, that is, a parse must have run.
        /// Checkouts from computers that have no entry in agents are skipped and keep their
        /// counters.
        /// </summary>
        public static List<ProductInUse> LocateOrphanLicenses(Dictionary<String, Agent> agents)
        {
            List<ProductInUse> retList = null;
            foreach (ProductInUse product in LMReader.ProductsInUse)
            {
                if (agents.ContainsKey(product.ComputerName))
                {
                    Boolean found = false;
                    Agent agent = agents[product.ComputerName];
                    foreach (AgentProcess process in agent.Processes.Values)
                    {
                        foreach (String processProduct in process.Products)
                        {
                            // A product the map does not know yields an empty name, which counts
                            // as a match, so a process with an unmapped product covers every
                            // checkout on its computer.
                            String productName = GetProductEquivalentName(processProduct);

                            if ((product.Product.Name == productName) ||
                                (productName.Trim() == ""))
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found)
                        {
                            break;
                        }
                    }

                    // Each read without a match adds one to the counter and a match resets it to
                    // 0. An entry is returned once the counter exceeds 3, so from the fourth
                    // consecutive miss on. Counters persist across reads because LMReader copies
                    // them into the new snapshot.
                    if (!found)
                    {
                        product.ErrorsCounter += 1;
                        if (_logger.IsInfoEnabled)
                        {
                            _logger.Info("BravaTia found that the product: " + product.Product.Name +
                                " uses a license but does not apear in any agent processes. " +
                                "Number of errors increased to: " + product.ErrorsCounter.ToString());
                        }
                        if (product.ErrorsCounter > 3)
                        {
                            if (retList == null)
                            {
                                retList = new List<ProductInUse>();

                            }
                            retList.Add(product);
                            if (_logger.IsInfoEnabled)
                            {
                                _logger.Info("BravaTia found that the product: " + product.Product.Name +
                                    " uses a license but does not apear in any agent processes. " +
                                    "Error is repeating itself");
                            }
                        }
                    }
                    else
                    {
                        product.ErrorsCounter = 0;
                    }
                }
            }
            // Null, not an empty list, when nothing qualifies.
            return retList;
        }

        /// <summary>
        /// Compares every pair of checkouts, earlier index i against later j, and treats them as
        /// duplicates when product name, computer and user match; port and handle are ignored.
        /// </summary>
        public static List<ProductInUse> LocateDoubleProcesses()
        {
            List<ProductInUse> retList = null;

            if (LMReader.ProductsInUse != null &&
                LMReader.ProductsInUse.Count >= 1)
            {
                for (int i = 0; i < LMReader.ProductsInUse.Count; i++)
                {
                    for (int j = i + 1; j < LMReader.ProductsInUse.Count; j++)
                    {
                        if (LMReader.ProductsInUse[i].Product.Name == LMReader.ProductsInUse[j].Product.Name &&
                            LMReader.ProductsInUse[i].ComputerName == LMReader.ProductsInUse[j].ComputerName &&
                            LMReader.ProductsInUse[i].UserName == LMReader.ProductsInUse[j].UserName)
                        {
                            if (retList == null)
                            {
                                retList = new List<ProductInUse>();
                            }
                            // For each duplicate pair, the earlier entry's counter rises by one
                            // unless that entry is already in the result, and only the later entry
                            // is added. With three matching entries A, B, C, A's counter rises
                            // twice and the result is B, C, so the first checkout stays out of the
                            // list.
                            if (!retList.Contains(LMReader.ProductsInUse[i]))
                            {
                                LMReader.ProductsInUse[i].ErrorsCounter += 1;
                            }
                            if (!retList.Contains(LMReader.ProductsInUse[j]))
                            {
                                retList.Add(LMReader.ProductsInUse[j]);
                            }
                            if(_logger.IsInfoEnabled)
                            {
                                _logger.Info("BravaTia found that the product: " + LMReader.ProductsInUse[i].Product.Name +
                                    " uses more than one license.");
                            }
                        }
                    }
                }
            }
            return retList;
        }

        #endregion

    }
}
