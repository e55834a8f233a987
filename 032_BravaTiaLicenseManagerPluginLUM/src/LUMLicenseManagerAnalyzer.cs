/*
 * Interprets LUM command output. Feature and usage output is handed to LUMAnalyzer, built with the
 * invariant culture and the configured timezone; any failure there is logged and yields null. Node
 * status is parsed in either single-server or cluster form, chosen by IsTriad, and both compare
 * listed server names against the node's host synonyms. Denial data is cut into events running
 * from a "Sequence" line up to a dashed separator line. Each event is parsed by LUMEvent, and only
 * NoLicenseAvailable events become log actions.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.LUM.LUM;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.LUM
{
    public class LUMLicenseManagerAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Passed as the format provider to both LUMAnalyzer and LUMEvent.Parse.
        /// </summary>
        CultureInfo _provider = CultureInfo.InvariantCulture;

        /// <summary>
        /// No header time is read and usage starts at byte 0, so the whole stream is treated as
        /// usage data.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis licenseManagerAnalysis = null;

            try
            {
                LUMAnalyzer analyzer = new LUMAnalyzer(_provider, _config.Timezone);

                // Exceptions are caught below and logged, and the method then returns null.
                licenseManagerAnalysis = analyzer.Analyze(licenseOutput.OutputStream);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error analyze LUM", e);
            }

            return licenseManagerAnalysis;
        }

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            // DOWN remains the answer when there is no output stream at all.
            LicenseManagerStatus retVal = LicenseManagerStatus.DOWN;

            if (statusOutput.OutputStream != null)
            {
                //if it is triad
                if (_config.BaseServer.IsTriad == '1')
                {
                    retVal = AnalyzeClusterStatus(statusOutput.OutputStream, lmNode, hostSynonyms);
                }
                else
                {
                    retVal = AnalyzeSingleServerStatus(statusOutput.OutputStream, lmNode, hostSynonyms);
                }
            }
            else
            {
                PluginLogger.Instance().ErrorFormat("Empty status output for LUM host: {0} port: {1}", lmNode.ServerName, lmNode.Port);
            }
            return retVal;
        }

        /// <summary>
        /// Only the first "Server Name:" line counts, because the loop breaks on it whether or not
        /// it matches. The result is therefore UP only when the first listed server is this node.
        /// </summary>
        private LicenseManagerStatus AnalyzeSingleServerStatus(StreamReader statusStream, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            LicenseManagerStatus lmStatus = LicenseManagerStatus.DOWN;
            try
            {
                //triad:
                //Server Name:            ip:(?<HostName>.*)
                //non triad:
                //Server Name:     ip:(?<HostName>.*)
                Regex r = new Regex("Server Name:     ip:(.*)");
                string str = null;
                while ((str = statusStream.ReadLine()) != null)
                {
                    Match m = r.Match(str);
                    if (m.Success && m.Groups != null && m.Groups.Count > 1)
                    {
                        string serverName = m.Groups[1].Value;

                        LicenseManagerNode node = new LicenseManagerNode();
                        node.ServerName = serverName;

                        //need to truncate after 28 characters
                        List<string> hsTruncated = hostSynonyms.Select(syn => syn.Length > 28 ? syn.Substring(0, 28) : syn).ToList();

                        if (node.SameHost(hsTruncated) == false)
                        {
                            //lum commander in single node mode connect to the first server,
                            //if no first host should be analyzed regarding commander setup
                            break;
                        }

                        //LUM does not have a status string that indicates it is up if it replies at all. It is marking the service as UP
                        lmStatus = LicenseManagerStatus.UP;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
            }

            // Stays DOWN when no server line is found, when the first server is another host, or
            // when reading throws; that exception is swallowed without logging.
            return lmStatus;
        }

        /// <summary>
        /// Collects every listed server with its status, then reports on the first server that
        /// matches a host synonym. A matching server that is up gives UP, one listed but not up
        /// gives WARN, and an unlisted host stays DOWN.
        /// </summary>
        private LicenseManagerStatus AnalyzeClusterStatus(StreamReader statusStream, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            LicenseManagerStatus lmStatus = LicenseManagerStatus.DOWN;

            try
            {
                //details might be related to the version
                //1. get list of nodes and their status:
                //Server Name:            ip:<ServerName>
                //2. check status
                //Server Status:          Reserve
                Regex r = new Regex("Server Name:            ip:(.*)");
                string str = null;
                List<LicenseManagerNode> nodes = new List<LicenseManagerNode>();

                Regex statusRegex = new Regex("Server Status:(.*)");
                while ((str = statusStream.ReadLine()) != null)
                {
                    Match m = r.Match(str);
                    if (m.Success && m.Groups != null && m.Groups.Count > 1)
                    {
                        string serverName = m.Groups[1].Value;
                        string status = "Unknown";
                        // The line right after a name line is assumed to be its status. If the
                        // name line is the last line, ReadLine returns null, Match throws
                        // ArgumentNullException, and the catch below logs it with the result DOWN.
                        Match statusMatch = statusRegex.Match(statusStream.ReadLine());
                        if (statusMatch.Success && statusMatch.Groups != null && statusMatch.Groups.Count > 1)
                        {
                            status = statusMatch.Groups[1].Value.Trim();
                        }

                        PluginLogger.Instance().InfoFormat("Found LUM Cluster host in status output: {0} status: {1}", serverName, status);
                        // Only "Serving" and "Reserve" count as up. For example, "Server Status:
                        // Reserve" trims to "Reserve" and gives IsUp true, while any other text,
                        // or "Unknown" when no status matched, gives false.
                        nodes.Add(new LicenseManagerNode() { ServerName = serverName, IsUp = status == "Serving" || status == "Reserve" });
                    }
                }

                if (nodes.Count > 0)
                {
                    foreach (LicenseManagerNode n in nodes)
                    {
                        if (n.SameHost(hostSynonyms))
                        {
                            lmStatus = n.IsUp ? LicenseManagerStatus.UP : LicenseManagerStatus.WARN;
                            PluginLogger.Instance().InfoFormat("LUM Cluster output contains host name: {0} IsUP: {1}. Result would be: {2}", 
                                n.ServerName, n.IsUp, lmStatus.ToString());
                            break;
                        }
                    }
                }
                else
                {
                    // An empty server list leaves the result DOWN.
                    PluginLogger.Instance().ErrorFormat("Couldn't find servers list for cluster: {0}", _config.BaseServer.ClusterName);
                }
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error analyzing node status for LUM Cluter host: {0} port: {1}", lmNode.ServerName, lmNode.Port), e);
            }


            return lmStatus;
        }

        /// <summary>
        /// Splitting on '\n' alone can leave a trailing '\r' on each line; the StartsWith checks
        /// are not affected. Lines before the first "Sequence" line are ignored. A new "Sequence"
        /// line drops an unfinished event, and an event without a closing separator is never
        /// parsed. A separator without an open event passes null to LUMEvent.Parse, and any
        /// exception from a single event is logged while the loop continues.
        /// </summary>
        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            List<ILogAction> denials = new List<ILogAction>();
            List<string> lumEventStr = null;
            bool collect = false;

            string[] lines = denialsData.Split('\n');

            PluginLogger.Instance().DebugFormat("Start parsing denials data. there are {0} lines in data ", lines.Count());

            foreach (string str in lines)
            {
                if (str.StartsWith("Sequence"))
                {
                    //start of new LUM event
                    lumEventStr = new List<string>();
                    lumEventStr.Add(str);
                    collect = true;
                }
                else if (str.StartsWith("---------------------------------------------------------------------------"))
                {
                    //end of LUM event
                    //parse event
                    try
                    {
                        LUMEvent lumEvent = LUMEvent.Parse(lumEventStr, licSrvTimezone, _provider);
                        if (lumEvent.LumEventType == LumEventType.NoLicenseAvailable)
                        {
                            PluginLogger.Instance().DebugFormat("Found LUM denial {0}", lumEvent);
                            denials.Add(lumEvent.ToLogAction());
                        }
                        else
                        {
                            PluginLogger.Instance().DebugFormat("LUM event is NOT a denial event, it is of type: {0}", lumEvent.LumEventType);
                        }
                    }
                    catch (Exception e)
                    {
                        PluginLogger.Instance().Error("failed to parse lum event", e);
                    }
                    lumEventStr = null;
                    collect = false;
                }
                else if (collect)
                {
                    lumEventStr.Add(str);
                }
            }


            return denials;
        }
    }
}
