/*
 * Collects HASP license data over HTTP rather than by running a command. Four pages are fetched in
 * turn from the first configured host, joined, and returned as an in-memory LicenseOutput marked
 * successful. License removal is not offered and always reports failure with a fixed message.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.ResponseMessages;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.HASP
{
    internal class HASPLicenseManagerCommander : LicenseManagerCommander
    {
        /// <summary>
        /// Returns a failed response for every call, in line with the config reporting
        /// SupportsLicenseRemoval as false.
        /// </summary>
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse, string featureName, CheckoutPolicy policy, string additionalKey)
		{
            return new LicenseRemovalResponse(false, "Not supported");
        }

        /// <summary>
        /// Fetches the device, product, feature and session pages from the first configured host,
        /// in that order. It joins them into one in-memory stream separated by ResponseSeparator,
        /// so the analyzer can split the stream back into the four parts by position.
        /// </summary>
        protected override LicenseOutput ExecuteLicenseCommand()
        {

            // Only LMHosts[0] is queried; SetOutputHost below records the same entry as the
            // output's host.
            string licsrv = _config.BaseServer.LMHosts[0].Hostname;
            int licportTemp = _config.BaseServer.LMHosts[0].Port;
            string licport = licportTemp.ToString();

            string text = null;
            StreamReader rdr = null;

            string deviceContent = "";
            string productContent = "";
            string featuresContent = "";
            string sessionsContent = "";

            // All four requests use the same query string and differ only in the page name; host
            // and port fill the authority part.
            string devicerequest = string.Format("http://{0}:{1}/_int_/tab_dev.html?haspid=0&featureid=-1&vendorid=0&productid=0?", licsrv, licport);

            PluginLogger.Instance().DebugFormat("Running device request: {0}", devicerequest);
            // Each response is read fully into a string before the next request starts, so the
            // four requests run one after another and each reader is disposed by its using block.
            using (rdr = rdr = new LicenseManagerHttpRequest { Url = devicerequest }.Execute(PluginLogger.Instance(), this._interactiveExecutionControl))
            {
                deviceContent = rdr.ReadToEnd();
                rdr.Close();
            }

            devicerequest = string.Format("http://{0}:{1}/_int_/tab_prod.html?haspid=0&featureid=-1&vendorid=0&productid=0?", licsrv, licport);

            PluginLogger.Instance().DebugFormat("Running products request: {0}", devicerequest);
            using (rdr = new LicenseManagerHttpRequest() { Url = devicerequest }.Execute(PluginLogger.Instance(), this._interactiveExecutionControl))  
            {
                productContent = rdr.ReadToEnd();
                rdr.Close();
            }
            devicerequest = string.Format("http://{0}:{1}/_int_/tab_feat.html?haspid=0&featureid=-1&vendorid=0&productid=0?", licsrv, licport);

            PluginLogger.Instance().DebugFormat("Running features request: {0}", devicerequest);
            using (rdr = new LicenseManagerHttpRequest() { Url = devicerequest }.Execute(PluginLogger.Instance(), this._interactiveExecutionControl)) 
            {
                featuresContent = rdr.ReadToEnd();
                rdr.Close();
            }
            devicerequest = string.Format("http://{0}:{1}/_int_/tab_sessions.html?haspid=0&featureid=-1&vendorid=0&productid=0?", licsrv, licport);

            PluginLogger.Instance().DebugFormat("Running sessions request: {0}", devicerequest);
            using (rdr = new LicenseManagerHttpRequest() { Url = devicerequest }.Execute(PluginLogger.Instance(), this._interactiveExecutionControl))
             
            {
                sessionsContent = rdr.ReadToEnd();
                rdr.Close();
            }

            // Index 0 is the separator, so pages D, P, F and S give D+sep+P+sep+F+sep+S. That is
            // three separators between four parts, none leading or trailing. An empty page still
            // keeps its slot, so later parts stay at the same positions.
            text = string.Format("{1}{0}{2}{0}{3}{0}{4}", StatusResponseMessage.ResponseSeparator, deviceContent, productContent, featuresContent, sessionsContent);

            // The joined text is encoded as UTF-8 into a memory stream, so the analyzer can read
            // it line by line and query stream positions.
            rdr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text)));
            var licenseOutput = new LicenseOutput();
            licenseOutput.OutputStream = rdr;
            // Success is set without checking the page contents.
            licenseOutput.Result = new OutputState() { Key = OutputStateKey.Success, Message = "" };

            this.SetOutputHost(ref licenseOutput, _config.BaseServer.LMHosts[0]);

            return licenseOutput;
        }
    }
}
