/*
 * Reads the header of a FLEXlm status report line by line and turns it into a license manager
 * analysis: request time, license server nodes, vendor daemons, an overall status and a status
 * description. Analyze runs a loop in which GetFlexLMLineType classifies each line and Analyze
 * sends it to one of the Analyze* helpers. Two flags mark whether the server section or the vendor
 * section is being read. The node list built from the "License server status:" line is shared with
 * the later server status and vendor daemon lines, which look nodes up in it. After the loop the
 * master node sets the status, and vendor errors can lower it to Down or Partial;
 * AnalyzeNodeStatus reuses Analyze to judge one configured node.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    /// <summary>
    /// Has no fields apart from the constant, so one instance can analyze several reports in turn;
    /// all parsing state lives in locals of Analyze.
    /// </summary>
    public class FLEXlmHeaderAnalyzer
    {
        /// <summary>
        /// Exact format of the timestamp after "Flexible License Manager status on ": abbreviated
        /// day name, then month/day/year and hour:minute, where single-digit parts need no leading
        /// zero.
        /// </summary>
        private const string FULL_DATE_PATTERN = "ddd M/d/yyyy H:m";

        /// <summary>
        /// Consumes lines from sr up to and including the first header-ending line, or to end of
        /// stream, so the reader is left at the line after it. Exceptions inside the loop are
        /// caught and reported in the description rather than thrown.
        /// </summary>
        public void Analyze(StreamReader sr, ILicenseManagerAnalysis result)
        {
            PluginLogger.Instance().InfoFormat("************************FLEXlmHeaderAnalyzer************************");

            // Set from the status date line; stays null if there is none or it cannot be parsed.
            DateTime? requestTimeUtc = null;
            var vendors = new List<IVendorDetails>();
            // Kept only when no server status line, lmgrd stop line or caught error replaces it.
            var statusDescription = "server status was not analyzed";
            // A report without a parsable license server list keeps this Down value, because the
            // node checks after the loop are skipped.
            var status = LicenseManagerStatus.Down;
            // Taken from the deciding server node after the loop; stays null when no node decides.
            Version lmVersion = null;
            // readingServers is set by the server list line and cleared by the first vendor daemon
            // status line, which sets readingVendors; readingVendors is never cleared, so every
            // later unclassified nonblank line counts as a vendor.
            var readingVendors = false;
            var readingServers = false;
            // Null until a "License server status:" line parses; each such line replaces the whole
            // list.
            List<ILicenseManagerNode> servers = null;

            try
            {
                string strLine;
                while ((strLine = sr.ReadLine()) != null)
                {
                    var lineType = GetFlexLMLineType(strLine, readingVendors, readingServers);

                    // The terminating line is consumed but not analyzed.
                    if (lineType == FlexLMLineType.HeaderEnd)
                        break;

                    switch (lineType)
                    {
                        case FlexLMLineType.StatusDate:
                            requestTimeUtc = AnalyzeStatusDate(strLine);
                            break;
                        case FlexLMLineType.ServerPort:
                            readingServers = true;
                            servers = AnalyzeServersPorts(strLine);
                            break;
                        case FlexLMLineType.LicenseServerStatus:
                            // Each server status line overwrites the description, so the last one
                            // read wins, e.g. "OK" for a server that is up or the error text of
                            // one that is down.
                            statusDescription = AnalyzeLicenseServerStatus(strLine, ref servers);
                            break;
                        case FlexLMLineType.VendorDaemonStatus:
                            readingServers = false;
                            readingVendors = true;
                            // Switches from the server section to the vendor section, so the ": UP
                            // " lines that follow count as vendors; AnalyzeServerPort logs which
                            // listed node the host in brackets maps to.
                            AnalyzeServerPort(strLine, servers);
                            break;
                        case FlexLMLineType.VendorError:
                            vendors.Add(AnalyzeVendor(strLine));
                            break;
                        case FlexLMLineType.VendorDaemonUp:
                        case FlexLMLineType.VendorDaemonDown:
                            vendors.Add(AnalyzeVendor(strLine));
                            break;
                        case FlexLMLineType.Other:
                            // Inside the vendor section, nonblank lines that are not dash
                            // separators are treated as vendor lines; AnalyzeVendor marks them
                            // Error unless "UP" follows their colon.
                            if (strLine.Trim() != "" && !strLine.StartsWith("-------") && readingVendors)
                            {
                                vendors.Add(AnalyzeVendor(strLine));
                            }
                            break;
                        case FlexLMLineType.LMgrdStopped:
                            // The whole line, such as an "lmgrd is not running:" message, becomes
                            // the description.
                            statusDescription = strLine;
                            status = LicenseManagerStatus.Down;
                            break;
                        // Recognized line types that carry nothing the header needs.
                        case FlexLMLineType.LicenseFiles:
                        case FlexLMLineType.LicensedProduct:
                        case FlexLMLineType.VersionInUse:
                        case FlexLMLineType.LicenseInUse:
                        case FlexLMLineType.NodeLockedInUse:
                        case FlexLMLineType.FloatingInUse:
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                var message = string.Format("Error analyzing license header. {0}", ex.Message);
                PluginLogger.Instance().Error(message, ex);
                // The exception text replaces the description, but the server checks below still
                // run and may set a new status from nodes parsed before the failure.
                statusDescription = message;
                status = LicenseManagerStatus.Down;
            }

            if (servers != null)
            {
                // A single listed server decides on its own, whatever its master flag; e.g. one
                // node marked up gives Up and its version.
                if (servers.Count == 1)
                {
                    lmVersion = servers[0].Version;
                    status = servers[0].IsUp ? LicenseManagerStatus.Up : LicenseManagerStatus.Down;
                }
                else
                {
                    // With several servers, the one flagged from "(MASTER)" in its status line
                    // decides; e.g. three nodes with only the second flagged take the second
                    // node's IsUp and Version.
                    var masters = servers.FindAll(lm => lm.IsMaster);
                    if (masters != null && masters.Count > 0)
                    {
                        lmVersion = masters[0].Version;
                        if (masters.Count == 1)
                        {
                            status = masters[0].IsUp ? LicenseManagerStatus.Up : LicenseManagerStatus.Down;
                        }
                        else if (masters.Count > 1)
                        {
                            // Several master flags still take the version from the first of them
                            // but make the status Unknown.
                            var err = "Master host is unspecified";
                            PluginLogger.Instance().ErrorFormat("{0}, setting status to UNKNOWN", err);
                            statusDescription = err;
                            status = LicenseManagerStatus.Unknown;
                        }
                    }
                    else
                    {
                        // IsMaster is assigned only on the UP path of AnalyzeLicenseServerStatus,
                        // so servers reported down keep whatever flag the node was created with.
                        var err = "Master host is missing";
                        PluginLogger.Instance().ErrorFormat("{0}, setting status to UNKNOWN", err);
                        statusDescription = err;
                        status = LicenseManagerStatus.Unknown;
                    }
                }
            }

            // Written even when parsing failed, so the caller gets the servers list, possibly
            // null, and the vendors collected so far.
            result.Header.RequestTimeUtc = requestTimeUtc;
            result.Header.Status = status;
            result.Header.Version = lmVersion;
            result.Header.StatusDescription.Message = statusDescription;
            result.Vendors = vendors;
            result.LicenseServerNodes = servers;

            // Vendor errors only lower an Up status: e.g. with 3 vendors, 1 in Error gives Partial
            // and 3 in Error give Down, while an empty vendor list leaves Up.
            if (result.Header.Status == LicenseManagerStatus.Up && result.Vendors != null && result.Vendors.Count > 0)
            {
                var downVendorsCount = result.Vendors.Cast<IVendorDetails>().Where(vend => vend.Status == VendorStatus.Error).Count();

                if (downVendorsCount == result.Vendors.Count)
                {
                    result.Header.Status = LicenseManagerStatus.Down;
                    result.Header.StatusDescription.Message = VendorDetails.STATUS_DESCRIPTION_ALL_VENDORS_DOWN;
                }
                else if (downVendorsCount > 0 && downVendorsCount < result.Vendors.Count)
                {
                    result.Header.Status = LicenseManagerStatus.Partial;
                    PluginLogger.Instance().Info($"Status is set to PARTIAL, downVendorsCount = {downVendorsCount}, result.Vendors.Count = {result.Vendors.Count}");
                    result.Header.StatusDescription.Message = VendorDetails.STATUS_DESCRIPTION_SOME_VENDORS_DOWN;
                }
            }
        }

        /// <summary>
        /// Applies substring tests in a fixed order, so the first match wins and reordering changes
        /// results; lines matching nothing are Other. While readingServers is set, any nonblank
        /// line other than vendor daemon status and license file lines becomes a server status line
        /// before the later tests run.
        /// </summary>
        private FlexLMLineType GetFlexLMLineType(string outputLine, bool readingVendors, bool readingServers)
        {
            var lineType = FlexLMLineType.Other;

            if (outputLine.IndexOf("Vendor daemon status") > -1)
            {
                lineType = FlexLMLineType.VendorDaemonStatus;
            }
            else if (outputLine.Contains("License file(s)"))
            {
                lineType = FlexLMLineType.LicenseFiles;
            }
            else if (readingServers)
            {
                if (outputLine.Trim() != "")
                    lineType = FlexLMLineType.LicenseServerStatus;
            }
            else if (outputLine.IndexOf(": UP ") > -1)
            {
                // An ": UP " line before the vendor section stays Other, which Analyze ignores
                // while readingVendors is false.
                if (readingVendors)
                    lineType = FlexLMLineType.VendorDaemonUp;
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
            // The "lmgrd is not running:"/"Error getting status:" lines below also hold this text; they are not vendors.
            else if (outputLine.IndexOf("Cannot connect to license server") > -1 && outputLine.IndexOf("lmgrd is not running:") < 0 && outputLine.IndexOf("Error getting status:") < 0)
            {
                // The readingServers branch above is tested first, so lines seen during the server
                // section never get here.
                if (readingVendors || !readingServers)
                    lineType = FlexLMLineType.VendorError;
            }
            else if (outputLine.IndexOf("Feature usage info:") > -1)
            {
                // Any of these three markers ends the header.
                lineType = FlexLMLineType.HeaderEnd;
            }
            else if (outputLine.IndexOf("Users of features served by") > -1)
            {
                lineType = FlexLMLineType.HeaderEnd;
            }
            else if (outputLine.IndexOf("NOTE: lmstat -i does not give information from the server,") > -1)
            {
                lineType = FlexLMLineType.HeaderEnd;
            }
            else if (outputLine.IndexOf("lmgrd is not running:") > -1)//"lmgrd is not running: Cannot connect to license server (-15,10). in H:\Reports\Reports"
            {
                lineType = FlexLMLineType.LMgrdStopped;
            }
            else if (outputLine.IndexOf("Error getting status:") > -1)// "Error getting status: Cannot connect to license server (-15,10).  in D:\Builds\flexnetTool.exe
            {
                lineType = FlexLMLineType.LMgrdStopped;
            }
            return lineType;
        }

        /// <summary>
        /// Takes everything after the fixed prefix as the date text. The prefix must start the
        /// line, because Substring cuts at its length rather than at the position where it was
        /// found. Any failure is logged and gives null.
        /// </summary>
        private DateTime? AnalyzeStatusDate(string headerLine)
        {
            DateTime? requestTime = null;
            try
            {
                var beg = "Flexible License Manager status on ".Length;
                var dateStr = headerLine.Substring(beg);
                requestTime = ConvertDateString(dateStr);

                PluginLogger.Instance().Info($"{dateStr} was converted to {(!requestTime.HasValue ? "null" : requestTime.Value.ToString("G"))}");
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error analyzing line: " + headerLine, ex);
            }
            return requestTime;
        }

        /// <summary>
        /// Parses with a new, culture-independent DateTimeFormatInfo, so day abbreviations must be
        /// the English ones. The value is returned as parsed, with Kind Unspecified, and trailing
        /// text after the minutes makes the parse fail and gives null.
        /// </summary>
        private DateTime? ConvertDateString(string dateString)
        {
            DateTime? result = null;
            try
            {
                DateTimeFormatInfo dfi = new DateTimeFormatInfo();
                dfi.FullDateTimePattern = FULL_DATE_PATTERN;

                result = DateTime.ParseExact(dateString, FULL_DATE_PATTERN, dfi);
            }
            catch
            {
                PluginLogger.Instance().Warn("Can't format date time: " + dateString);
            }
            return result;
        }

        /// <summary>
        /// Parses "port@host" entries separated by commas; e.g. "27000@hostA,27001@hostB" gives
        /// nodes hostA on port 27000 and hostB on port 27001. A non-numeric port or an entry
        /// without '@' throws, and the catch then returns null for the whole list, not the entries
        /// parsed so far.
        /// </summary>
        private List<ILicenseManagerNode> AnalyzeServersPorts(string headerLine)
        {
            List<ILicenseManagerNode> result = null;
            try
            {
                var beg = "License server status: ".Length;
                var pathStrings = headerLine.Substring(beg);
                string[] serverPorts = pathStrings.Trim().Split(",".ToCharArray());
                if (serverPorts.Length > 0)
                {
                    result = new List<ILicenseManagerNode>();
                    for (int i = 0; i < serverPorts.Length; i++)
                    {
                        string[] flmServerPort = serverPorts[i].Split("@".ToCharArray());

                        // Convert.ToInt32 accepts surrounding spaces, so a space after a comma is
                        // tolerated, but spaces around a host name are kept and break the exact
                        // name match later.
                        var portNumber = System.Convert.ToInt32(flmServerPort[0]);
                        var licenseServer = flmServerPort[1];

                        PluginLogger.Instance().Info(string.Format("License server: {0}  port: {1}", licenseServer, portNumber.ToString()));
                        result.Add(new LicenseManagerNode() { ServerName = licenseServer, Port = portNumber });
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error analyzing line: " + headerLine, ex);
                return null;
            }
        }

        /// <summary>
        /// Handles one "host: ..." line from the server section. It finds the node whose ServerName
        /// equals the text before the first colon, case-sensitively, then records whether that node
        /// is up, whether it is master and its version. Returns "OK" for a server that is up, the
        /// error text for one that is down, or a diagnostic when the line or host cannot be
        /// matched; a null servers list throws in the loop and yields the catch message.
        /// </summary>
        private string AnalyzeLicenseServerStatus(string headerLine, ref List<ILicenseManagerNode> servers)
        {
            var error = "";
            LicenseManagerNode badServer = null;

            try
            {
                var endNameIndex = headerLine.IndexOf(":");
                if (endNameIndex >= 0)
                {
                    var serverName = headerLine.Substring(0, endNameIndex).Trim();
                    foreach (LicenseManagerNode server in servers)
                        if (server.ServerName == serverName)
                        {
                            badServer = server;
                            break;
                        }

                    if (badServer != null)
                    {
                        int upIndex = headerLine.IndexOf(": license server UP");
                        // Example: "hostA: license server UP (MASTER) v11.16.2" gives IsUp,
                        // IsMaster and Version 11.16.2.
                        if (upIndex > 0)
                        {
                            error = "OK";
                            badServer.IsUp = true;

                            badServer.IsMaster = headerLine.Contains("(MASTER)");

                            endNameIndex = upIndex + ": license server UP".Length;
                            // Looks for a lowercase 'v' only after "UP", so the capitals of
                            // "(MASTER)" are passed over and the version text starts right after
                            // the 'v'.
                            endNameIndex = headerLine.IndexOf("v", endNameIndex);

                            if (endNameIndex >= 0)
                            {
                                string versionStr = headerLine.Substring(endNameIndex + 1, headerLine.Length - endNameIndex - 1);
                                Version version = null;

                                try
                                {
                                    // A malformed version such as "11.16.2a" throws here; the node
                                    // then keeps IsUp but gets a null Version.
                                    version = new Version(versionStr);
                                }
                                catch (Exception ex)
                                {
                                    PluginLogger.Instance().Error(string.Format("Can't convert {0} to version. line: {1}", versionStr, headerLine), ex);
                                }
                                badServer.Version = version;
                            }
                            else
                            {
                                PluginLogger.Instance().Error("Can't find version for license server line: " + headerLine);
                            }
                        }
                        else
                        {
                            badServer.IsUp = false;
                            // endNameIndex still points at the first colon here, so the message is
                            // the trimmed text after it, e.g. "hostB: no response" gives "no
                            // response".
                            badServer.ErrorMessage = headerLine.Substring(endNameIndex + 1, headerLine.Length - endNameIndex - 1).Trim();
                            error = badServer.ErrorMessage;
                        }
                    }
                    else
                    {
                        error = "Can't find familiar server in line: " + headerLine;
                        PluginLogger.Instance().Error(error);
                    }
                }
                else
                {
                    error = "Can't analyze license server status in line: " + headerLine;
                    PluginLogger.Instance().Error(error);
                }
            }
            catch (Exception ex)
            {
                error = string.Format("Error analyzing license server status line: {0}", headerLine);
                PluginLogger.Instance().Error(error, ex);
            }
            return error;
        }

        /// <summary>
        /// Maps the host in "Vendor daemon status (on hostA):" to a listed node by comparing
        /// trimmed, lowercased names; the prefix is cut by length, so it must start the line. With
        /// no match, the first listed node is returned. A missing "):" or a null or empty list
        /// gives null.
        /// </summary>
        private ILicenseManagerNode AnalyzeServerPort(string headerLine, List<ILicenseManagerNode> servers)
        {
            ILicenseManagerNode result = null;
            try
            {
                var len = "Vendor daemon status (on".Length;
                var i = headerLine.IndexOf("):");
                var serverName = headerLine.Substring(len, i - len).ToLower().Trim();

                if (servers != null && servers.Count > 0)
                {
                    for (int j = 0; j < servers.Count; j++)
                    {
                        if (servers[j].ServerName.Trim().ToLower() == serverName)
                        {
                            result = servers[j];
                            PluginLogger.Instance().Info(string.Format("Selected License server: {0}    port: {1}", result.ServerName, result.Port.ToString()));
                            break;
                        }
                    }

                    if (result == null)
                    {
                        System.Text.StringBuilder message = new System.Text.StringBuilder("Cannot find selected server at this line: ");
                        message.AppendLine(headerLine);
                        message.Append("Server - ");
                        message.Append(servers[0].ServerName);
                        message.Append(" Port - ");
                        message.Append(servers[0].Port.ToString());
                        message.Append("  will be assumed as Master.");

                        PluginLogger.Instance().Info(message.ToString());
                        result = servers[0];
                    }
                }
                else
                {
                    PluginLogger.Instance().Error("Servers list is empty. Can not find port for server in this line: " + headerLine);
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error selecting the proper server and port in line: " + headerLine, ex);
                result = null;
            }
            return result;
        }

        /// <summary>
        /// Splits a vendor line at its first colon; e.g. "vend: UP v11.16.2" gives name "vend",
        /// status Start and version "v11.16.2", the text three characters past "UP". Without "UP"
        /// the whole trimmed line becomes the error and the status is Error. A line without a colon
        /// throws in Substring and ends as a nameless Error entry.
        /// </summary>
        private IVendorDetails AnalyzeVendor(string headerLine)
        {
            IVendorDetails result = new VendorDetails();
            try
            {
                headerLine = headerLine.Trim();

                int end = headerLine.IndexOf(":");
                result.Name = headerLine.Substring(0, end).Trim();

                // The search starts at the colon, so "UP" inside the vendor name is not seen.
                int up = headerLine.IndexOf("UP", end);
                if (up >= 0)
                {
                    var version = headerLine.Substring(up + 3);
                    result.Status = VendorStatus.Start;

                    result.Version = version;
                }
                else
                {
                    result.Status = VendorStatus.Error;
                    result.Error = headerLine;
                    PluginLogger.Instance().Error(string.Format("Vendor daemon problem: {0}", headerLine));
                }
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error analyzing line: " + headerLine, ex);
                result.Status = VendorStatus.Error;
            }
            return result;
        }


        /// <summary>
        /// Runs the full header analysis on streamReader and judges one configured node. A Down
        /// header gives Down; otherwise the first listed node that matches hostSynonyms decides,
        /// giving Down if that node is down and otherwise a status set by its vendors. If no node
        /// matches, the status stays Unknown.
        /// </summary>
        internal LicenseManagerStatus AnalyzeNodeStatus(System.IO.StreamReader streamReader, LicenseManagerNode lmNodeConfigured, List<string> hostSynonyms)
        {
            LicenseManagerStatus status = LicenseManagerStatus.Unknown;

            ILicenseManagerAnalysis analyzer = new LicenseManagerAnalysis();
            Analyze(streamReader, analyzer);

            if (analyzer != null)
            {
                // Only Down skips the node check; an Up, Partial or Unknown header still goes
                // through it.
                if (analyzer.Header.Status == LicenseManagerStatus.Down)
                {
                    status = LicenseManagerStatus.Down;
                }
                else if (analyzer.LicenseServerNodes != null)
                {
                    foreach (var node in analyzer.LicenseServerNodes)
                    {
                        // A configured name starting with "jalderen_test" matches the first listed node
                        // whatever its host.
                        if (lmNodeConfigured.ServerName.StartsWith("jalderen_test") || node.SameHost(hostSynonyms))
                        {
                            if (node.IsUp)
                            {
                                // All is true on an empty vendor list, so a node that is up with
                                // no vendors gives Down; vendors [Start, Error] give Partial and
                                // [Start, Start] give Up.
                                if (analyzer.Vendors.All(v => v.Status == VendorStatus.Error))
                                {
                                    status = LicenseManagerStatus.Down; //All vendors are down
                                }
                                else if (analyzer.Vendors.Any(v => v.Status == VendorStatus.Error))
                                {
                                    status = LicenseManagerStatus.Partial; //At least 1 down vendor
                                    PluginLogger.Instance().Info("There is vendor with Down status, so set LM Status to PARTIAL");
                                }
                                else
                                {
                                    status = LicenseManagerStatus.Up; //All vendors are up
                                }
                            }
                            else
                            {
                                status = LicenseManagerStatus.Down;
                            }

                            // Only the first matching node is considered.
                            break;
                        }
                    }
                }
                else
                {
                    PluginLogger.Instance().ErrorFormat("Status output does not have any license server node. Status for {0}@{1} can not be determined", lmNodeConfigured.Port, lmNodeConfigured.ServerName);
                }
            }
            else
            {
                PluginLogger.Instance().Error($"Failed to analyze node status. node:{lmNodeConfigured.Port}@{lmNodeConfigured.ServerName}");
            }

            return status;
        }



    }

}
