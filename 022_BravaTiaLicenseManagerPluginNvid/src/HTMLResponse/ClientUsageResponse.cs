/*
 * Turns the joined client usage HTML pages into license-in-use records on matching features.
 * ParseClients splits the text on ClientUsageResponseSeparator. ConvertToClientHtmlNodeList parses
 * each chunk into its device form node and its usage rows. InsertLicInUse then reads the device's
 * host id and name and adds one usage for each row whose feature name and version match a known
 * feature. IP addresses and host names come from a static IP info list that all instances share;
 * it is reloaded when the UTC date changes and grows through per-host lookups.
 */
using HtmlAgilityPack;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Nvidia;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace BravaTia.LicenseManager.Plugin.Nvidia.HTMLResponse
{
    public class ClientUsageResponse
    {
        internal static readonly string SectionSeparator = "************************* CLIENT USAGE *************************";
        /// <summary>
        /// The separator is wrapped in newlines, and NvidiaLMCommander puts this exact string
        /// before each client page, so splitting on it recovers one chunk per page.
        /// </summary>
        public static string ClientUsageResponseSeparator = Environment.NewLine + SectionSeparator + Environment.NewLine;


        /// <summary>
        /// This static cache is loaded once when the type initializes. It is stamped with the UTC
        /// short date so that InsertLicInUse can reload it once that date string changes.
        /// </summary>
        static List<IPInfo> IpInfoList = IPInfo.GetIPInfo(PluginLogger.Instance());
        static string IpInfoListDate = DateTime.UtcNow.ToShortDateString();

        /// <summary>
        /// All chunks are parsed before any usage is inserted, and clients are handled in page
        /// order. The split drops empty entries, so input that is empty or holds only separators is
        /// logged as an error and adds nothing.
        /// </summary>
        public void ParseClients(string clientsOutput, List<ILicenseManagerFeature> features)
        {
            string[] separators = new string[] { ClientUsageResponseSeparator };
            var clients = clientsOutput.Split(separators, StringSplitOptions.RemoveEmptyEntries);

            if (clients == null || clients.Length == 0)
            {
                PluginLogger.Instance().ErrorFormat("Error parsing clients usage list. Missing part of the information:\r\n{0}", clientsOutput);
                return;
            }

            List<ClientUsageHtmls> ClientList = new List<ClientUsageHtmls>();
            foreach (string client in clients)
            {
                // Whitespace-only chunks that sit between separators hold no page and are skipped.
                if (string.IsNullOrWhiteSpace(client))
                {
                    continue;
                }
                var clientItem = ConvertToClientHtmlNodeList(client);
                if (clientItem != null)
                    ClientList.Add(clientItem);
            }
            foreach (var client in ClientList)
            {
                InsertLicInUse(client, features);
            }
        }

        /// <summary>
        /// Entities are decoded before loading, so encoded characters are parsed as literal text
        /// and markup. The usage rows are every element, in document order, whose class attribute
        /// contains TRTableBorderBottom as a substring.
        /// </summary>
        private ClientUsageHtmls ConvertToClientHtmlNodeList(string htmlResponse)
        {
            var response = WebUtility.HtmlDecode(htmlResponse);

            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(response);

            var allNodes = doc.DocumentNode.Descendants();

            var UsagesList = allNodes.Where(x => x.Attributes["class"] != null && x.Attributes["class"].Value.Contains("TRTableBorderBottom")).ToList();

            // GeneralData is null when the page has no ViewDeviceDetailsPageForm, and
            // InsertLicInUse then skips the client.
            ClientUsageHtmls UserSIP = new ClientUsageHtmls {
                GeneralData = allNodes.Where(d => d.Id == "ViewDeviceDetailsPageForm").SingleOrDefault(),
                UsagesList = UsagesList };

            return UserSIP;
        }

        private void InsertLicInUse(ClientUsageHtmls client, IList<ILicenseManagerFeature> features)
        {
            // The date is compared as text. For example, a list loaded on one UTC day is reloaded
            // by the first call made on the next day.
            if (IpInfoListDate != DateTime.UtcNow.ToShortDateString())
            {
                IpInfoList = IPInfo.GetIPInfo(PluginLogger.Instance());
                IpInfoListDate = DateTime.UtcNow.ToShortDateString();
            }

            if (client.GeneralData == null)
            {
                PluginLogger.Instance().Error("Error parsing client usage. Missing device details.");
                return;
            }

            // SingleOrDefault yields null when no element has this id, and a missing value
            // attribute also gives null; in either case hostId is null and each usage gets a User
            // built from null.
            var hostIdNode = client.GeneralData.Descendants().Where(d => d.Id == "ViewDeviceDetailsPageForm_device_hostId").SingleOrDefault();
            var hostId = hostIdNode?.Attributes["value"]?.Value;

            var hostIdTypeNode = client.GeneralData.Descendants().Where(d => d.Id == "ViewDeviceDetailsPageForm_device_hostidType").SingleOrDefault();

            var hostNameNode = client.GeneralData.Descendants().Where(d => d.Id == "ViewDeviceDetailsPageForm_device_id").SingleOrDefault();
            var hostName = hostNameNode.Attributes["value"]?.Value;

            // Each row's text is trimmed and then split on SeparatorChars with empty tokens
            // removed. The tokens are read in order as feature name, version, license count and
            // feature type. For example, the text "\n Feat 1.0 \t 2 \n Type" gives feature "Feat",
            // version "1.0" and count "2".
            foreach (var usage in client.UsagesList)
            {
                var result = usage.InnerText.Trim(NvidiaLMAnalyzerLogic.SeparatorChars);
                string[] split = result.Split(NvidiaLMAnalyzerLogic.SeparatorChars, StringSplitOptions.RemoveEmptyEntries);

                var feature = split[0].Trim(NvidiaLMAnalyzerLogic.SeparatorChars);
                var ver = split[1].Trim(NvidiaLMAnalyzerLogic.SeparatorChars);
                var numOfLicenses = split[2].Trim(NvidiaLMAnalyzerLogic.SeparatorChars);
                var feature_type = split[3].Trim(NvidiaLMAnalyzerLogic.SeparatorChars);

                // Name and version must both match exactly and case-sensitively. Each name and
                // version pair is expected at most once in features, because SingleOrDefault
                // throws when there is more than one match.
                var licenseFeature = features.Where(x => x.Name.Equals(feature) && x.Version.Equals(ver)).SingleOrDefault();
                if (licenseFeature != null)
                {
                    {
                        ILicenseInUse licInUse = new LicenseUsage();
                        licInUse.LicenseUser = new User(hostId);

                        int num;
                        // If the count text does not parse, num stays 0 and the usage is recorded
                        // with zero licenses.
                        int.TryParse(numOfLicenses, out num);
                        licInUse.NumOfLicenses = num;
                        licInUse.LicenseType = licenseFeature.LicenseType;
                        licInUse.LicenseVersion = licenseFeature.Version;
                        // The page's device id is the starting workstation name;
                        // FillInfoFromIpEntryInLicenseUsage replaces it when the IP entry has a
                        // nonblank host name.
                        licInUse.WorkstationName = hostName;

                        // MACs are compared ignoring case and dashes. For example, "00-1A-2B"
                        // matches "001a2b". A null hostId matches no entry.
                        var ipEntry = hostId == null ? null : IpInfoList.Where(x => x.MacAddress.ToLower().Replace("-", "") == hostId.ToLower().Replace("-", "")).FirstOrDefault();

                        if (ipEntry != null)
                            FillInfoFromIpEntryInLicenseUsage(licInUse, ipEntry);
                        else
                        {
                            // When the cache has no entry, the host id is looked up on its own.
                            // Only a result that has an IP address is cached, so later rows for
                            // the same host reuse it from the list.
                            ipEntry = IPInfo.GetIPInfo(hostId, PluginLogger.Instance());
                            if (ipEntry != null && !string.IsNullOrWhiteSpace(ipEntry.IPAddress))
                            {
                                IpInfoList.Add(ipEntry);

                                FillInfoFromIpEntryInLicenseUsage(licInUse, ipEntry);
                            }
                        }
                        // The usage is added whether or not IP data was found, so a session
                        // without an address still counts.
                        licenseFeature.ActiveLicenses.Add(licInUse);

                        PluginLogger.Instance().InfoFormat("New session for feature: {0}, version: {1}, user: {2}, workstation: {3}, NumOfLicenses: {4}", feature, ver, hostId, hostName, num);
                    }
                }
                else
                {
                    PluginLogger.Instance().ErrorFormat("Not found license with name {0}, version {1}", feature, ver);
                }
            }

        }

        /// <summary>
        /// Only nonblank values are copied; a blank IP address or host name leaves the usage's
        /// current value in place.
        /// </summary>
        static void FillInfoFromIpEntryInLicenseUsage(ILicenseInUse licInUse, IPInfo ipInfo)
        {
            if (!string.IsNullOrWhiteSpace(ipInfo.IPAddress))
            {
                licInUse.IP = ipInfo.IPAddress;
            }
            if (!string.IsNullOrWhiteSpace(ipInfo.HostName))
            {
                licInUse.WorkstationName = ipInfo.HostName;
            }
        }

    }
}
