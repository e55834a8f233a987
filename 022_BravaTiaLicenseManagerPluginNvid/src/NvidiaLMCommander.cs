/*
 * Collects license data from an Nvidia license server over HTTP and packs it into one text stream
 * for the analyzer. ExecuteLicenseCommand pages through feature usage pages until one shows the
 * empty list text. It then pages through device list pages until ConvertToHTMLClientList returns
 * null, and after that requests each device's details page. Feature pages and client pages each
 * carry their own separator, and ResponseReader.ResponseSeparator joins the two parts. Only the
 * first configured host is queried, and removal is answered as not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using HtmlAgilityPack;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Text;
using BravaTia.LicenseManager.Plugin.Nvidia.HTMLResponse;

namespace BravaTia.LicenseManager.Plugin.Nvidia
{
    public class NvidiaLMCommander : LicenseManagerCommander
    {
        public NvidiaLMCommander()
        {
        }
        protected override LicenseRemovalResponse RemoveLicense(ILicenseInUse licenseInUse,
            string featureName, CheckoutPolicy policy, string additionalKey)
        {
            return new LicenseRemovalResponse(false, "Not supported");
        }

        /// <summary>
        /// Text the server shows on a page that has no rows; when it appears, paging ends and that
        /// client page is left out.
        /// </summary>
        internal static string _emptyHTMLList = "Nothing found to display.";

        protected override LicenseOutput ExecuteLicenseCommand()
        {
            // Only LMHosts[0] is used, both for every request and as the output host.
            var host = _config.BaseServer.LMHosts[0].Hostname;
            var port = _config.BaseServer.LMHosts[0].Port.ToString();
            StreamReader reader = null;

            //Fill Usages
            var getUsageEOF = false;
            // Holds the accumulated feature pages, each one preceded by
            // FeatureUsageResponse.FeatureUsageResponseSeparator.
            string currentUsage = "";
            string htmlUsageResponse = "";
            var currentUsagePage = 1;
            // Pages are numbered from 1 and go up by one per request. For example, if pages 1 and
            // 2 have rows and page 3 shows the empty text, three requests are made and two pages
            // are kept.
            while (!getUsageEOF)
            {
                var url = $"http://{host}:{port}/licserver/manageFeatureUsage_view.action?page={currentUsagePage}";
                PluginLogger.Instance().DebugFormat("Running License Feature Usage request: {0}", url);
                var command = new LicenseManagerHttpRequest();
                command.Url = url;
                // Any exception ends the loop through break; pages already gathered are kept, and
                // the method still returns a success result.
                try
                {
                    reader = command.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                    htmlUsageResponse = reader.ReadToEnd();
                    reader.Close();
                }
                catch (Exception ex)
                {
                    PluginLogger.Instance().Error("Error fetching License Feature Usage From Nvidia Server", ex);
                    break;
                }
                
                if (htmlUsageResponse.Contains(_emptyHTMLList))
                {
                    getUsageEOF = true;
                }
                else
                {
                    currentUsage += FeatureUsageResponse.FeatureUsageResponseSeparator + htmlUsageResponse;
                }
                currentUsagePage++;
            }
            //Get all clients from all pages until empty html list
            getUsageEOF = false;
            string htmlClientsResponse = "";
            List<HTMLClientEntry> clientsList = new List<HTMLClientEntry>();
            var currentClientPage = 1;
            // The loop stops when ConvertToHTMLClientList returns null, which happens for a page
            // whose only row contains the empty list text.
            while (!getUsageEOF)
            {

                var url = $"http://{host}:{port}/licserver/manageDevices_view.action?page={currentClientPage}";
                PluginLogger.Instance().DebugFormat("Running Clients List request: {0}", url);
                var command = new LicenseManagerHttpRequest();
                command.Url = url;
                try
                {
                    reader = command.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                    htmlClientsResponse = reader.ReadToEnd();
                    reader.Close();
                }
                catch (Exception ex)
                {
                    PluginLogger.Instance().Error("Error fetching clients List From Nvidia Server", ex);
                    break;
                }


                List<HTMLClientEntry> clients = ConvertToHTMLClientList(htmlClientsResponse);
                if (clients == null)
                {
                    getUsageEOF = true;
                }
                else
                {
                    clientsList.AddRange(clients);
                }
                currentClientPage++;
            }

            //Get Client usages
            var currentClientUsage = "";
            var htmlCurrentClientUsageResponse = "";
            // Each device's details page is fetched once, in list order. Pages that contain the
            // empty text are left out, and a failed request skips the remaining devices.
            foreach (var client in clientsList)
            {
                // The query carries the five values parsed from the device row, inserted as they
                // were read from the list page.
                var url = $"http://{host}:{port}/licserver/manageDevices_deviceDetails.action?device.hostId={client.ClientId}&page={client.Page}&device.id={client.DeviceId}&device.hostmachineTypes={client.DeviceHostmachineTypes}&device.hostidTypes={client.DeviceHostidTypes}";
                PluginLogger.Instance().DebugFormat("Running Client Usage request: {0}", url);
                var command = new LicenseManagerHttpRequest();
                command.Url = url;
                try
                {
                    reader = command.Execute(PluginLogger.Instance(), _interactiveExecutionControl);
                    htmlCurrentClientUsageResponse = reader.ReadToEnd();
                    reader.Close();
                }
                catch (Exception ex)
                {
                    PluginLogger.Instance().Error("Error fetching clients usage From Nvidia Server", ex);
                    break;
                }

                if (!htmlCurrentClientUsageResponse.Contains(_emptyHTMLList))
                {
                    currentClientUsage += ClientUsageResponse.ClientUsageResponseSeparator + htmlCurrentClientUsageResponse;
                }
            }

            // The feature part and the client part are joined by ResponseReader.ResponseSeparator,
            // so the reader can split them again.
            string totalResponse = currentUsage + ResponseReader.ResponseSeparator + currentClientUsage;

            // The combined text is encoded as UTF-8 in memory so the analyzer can read it like
            // command output; the earlier HTTP readers were closed as each page was read.
            reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(totalResponse)));

            var licenseOutput = new LicenseOutput();
            licenseOutput.OutputStream = reader;
            licenseOutput.Result = new OutputState { Key = OutputStateKey.Success, Message = "" };
            SetOutputHost(ref licenseOutput, _config.BaseServer.LMHosts[0]);
            return licenseOutput;
        }

        /// <summary>
        /// Rows are elements whose class contains TRTableBorderBottom. Each row's inner HTML is
        /// split on trimChars, and the token starting with device.hostId= (ignoring case) marks the
        /// first of five consecutive tokens: host id, page, device id, host machine types and host
        /// id types. Each value is the text after the first '=' and before any next '='.
        /// </summary>
        protected List<HTMLClientEntry> ConvertToHTMLClientList(string htmlResponse)
        {
            List<HTMLClientEntry> clients = new List<HTMLClientEntry>();

            var response = WebUtility.HtmlDecode(htmlResponse);

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(response);

            var clientsRow =
                doc.DocumentNode.Descendants().Where(x => x.Attributes["class"] != null && x.Attributes["class"].Value.Contains("TRTableBorderBottom")).ToList();
            
            char[] trimChars = new char[] { '\r', '\n', '\t', '\\', ' ', (char)0x00A0 };

            var result = clientsRow[0].InnerHtml.Trim(trimChars);
            // A page whose only row contains the empty text means the list is finished; returning
            // null rather than an empty list tells the caller to stop.
            if ((clientsRow.Count == 1 && result.Contains(_emptyHTMLList)))
            {
                return null;
            }

            foreach (var row in clientsRow)
            {
                result = row.InnerHtml.Trim(trimChars);
                HTMLClientEntry client = new HTMLClientEntry();
                string[] split = result.Split(trimChars, StringSplitOptions.RemoveEmptyEntries);

                // If several tokens start with device.hostId=, the index of the last one is kept.
                int i = -1;
                for (int j = 0; j < split.Count(); j++)
                {
                    if (split[j].StartsWith("device.hostId=", StringComparison.OrdinalIgnoreCase))
                    {
                        i = j;
                    }
                }
                client.ClientId = split[i].Split("=".ToCharArray())[1];
                client.Page = split[i + 1].Split("=".ToCharArray())[1];
                client.DeviceId = split[i + 2].Split("=".ToCharArray())[1];
                client.DeviceHostmachineTypes = split[i + 3].Split("=".ToCharArray())[1];
                // This split also breaks at single quotes, so a token such as
                // device.hostidTypes=X'> yields X.
                client.DeviceHostidTypes = split[i + 4].Split("='".ToCharArray())[1];

                PluginLogger.Instance().DebugFormat("Found client Id: {0}, page: {1}, deviceId: {2}, host machine types: {3}, device host id types: {4}", client.ClientId, client.Page, client.DeviceId, client.DeviceHostmachineTypes, client.DeviceHostidTypes);
                clients.Add(client);
            }

            return clients;
        }

    }
}
