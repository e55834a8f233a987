using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Xml;
using QuadeVex.BravaTia.Server.Properties;
using QuadeVex.BravaTia.Server.VO;

namespace QuadeVex.BravaTia.Server.Logic
{
    /// <summary>
    /// Maps extension product names to lmstat names (products xml file) and releases licences
    /// through "lmutil lmremove".
    /// </summary>
    internal static class LMUtils
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(LMUtils));
        private static NameValueCollection _productsEquivalents = ReadProductsXML();

        /// <summary>
        /// Reads &lt;PRODUCT extensionname="..." lmname="..."/&gt; entries; a missing file gives no
        /// mapping. Read once per process.
        /// </summary>
        private static NameValueCollection ReadProductsXML()
        {
            string fileName = Settings.Default.products_xml_file_location;
            if (!File.Exists(fileName))
            {
                _logger.Error("Products xml file " + fileName + " does not exist");
                return null;
            }
            NameValueCollection products = new NameValueCollection();
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(fileName);
            foreach (XmlNode product in xmlDoc.GetElementsByTagName("PRODUCT"))
            {
                products.Add(product.Attributes["extensionname"].Value, product.Attributes["lmname"].Value);
            }
            return products;
        }

        /// <summary>The lmstat name of an extension product, or "" when it has none or several.</summary>
        public static string GetProductEquivalentName(string productName)
        {
            string[] names = _productsEquivalents == null ? null : _productsEquivalents.GetValues(productName);
            return names != null && names.Length == 1 ? names[0] : "";
        }

        public static KillLicenseResponse KillProcess(ProductInUse prod)
        {
            return KillProcess(prod.LicenseServerName, prod.Product.Name, prod.Port, prod.Handle);
        }

        /// <summary>
        /// Runs "lmremove -c port@server -h product server port handle"; success is the tool's
        /// exit code 0, the response its output.
        /// </summary>
        public static KillLicenseResponse KillProcess(string licenseServerName, string productName, string port, string handle)
        {
            string arguments = "lmremove -c " + port + "@" + licenseServerName + " -h " + productName + " " +
                               licenseServerName + " " + port + " " + handle;
            try
            {
                Process proc = new Process();
                proc.StartInfo.WorkingDirectory = Settings.Default.lm_path;
                proc.StartInfo.FileName = Settings.Default.lm_path + "\\" + Settings.Default.lm_fileName;
                proc.StartInfo.Arguments = arguments;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                _logger.Info("Released license. Command: " + arguments + "\r\nLM response: " + output);
                return new KillLicenseResponse(proc.ExitCode == 0, output);
            }
            catch (Exception ex)
            {
                _logger.Error("ERROR releasing license. Command: " + arguments, ex);
                return new KillLicenseResponse(false, ex.Message);
            }
        }
    }
}
