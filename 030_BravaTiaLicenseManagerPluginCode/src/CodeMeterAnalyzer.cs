/*
 * Turns CodeMeter output into plugin results. AnalyzeOutput first reads the stream up to the
 * tool's version line. It then passes the same, partly read stream to the analyzer that CmFactory
 * returns for that version. AnalyzeNodeStatus walks the status output through three sections to
 * decide whether this node's own IP appears among the available network servers. AnalyzeStatus and
 * PreAnalyzeGetUsagePosition return fixed results.
 */
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.CodeMeter.CMAnalyzer;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.CodeMeter
{
    public class CodeMeterAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Sections are entered in this order as their heading lines appear, and the parser never
        /// moves back.
        /// </summary>
        private enum StatusSection
        {
            Header,
            OwnServer,
            AvailableServers
        }

        private static readonly Regex IPPattern = new Regex(@"\s+(IP\s+:|IPv4:)\s+(?<ip>[0-9]+\.[0-9]+\.[0-9]+\.[0-9]+)");

        /// <summary>
        /// Unanchored, with each octet limited to 0-255, so it finds every dotted address in a
        /// line.
        /// </summary>
        private static readonly Regex exactIPPattern = new Regex(@"(?<ip>((25[0-5]|2[0-4]\d|[01]?\d{1,2})\.){3}(25[0-5]|2[0-4]\d|[01]?\d{1,2}))");

        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput,
            Common.LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            String line;
            String ownIp = "";
            var currSection = StatusSection.Header;
            // Default: the node counts as primary only if its own IP is listed among the available
            // servers.
            LicenseManagerStatus lmStatus = LicenseManagerStatus.BackupServer;
            bool backupServerFound = false;
            // The flag is tested after ReadLine, so one more line is read before the loop ends
            // after a match.
            while ((line = statusOutput.OutputStream.ReadLine()) != null && !backupServerFound)
            {
                switch (currSection)
                {
                    case StatusSection.Header:
                        if (line.StartsWith("Own Computer:"))
                        {
                            currSection = StatusSection.OwnServer;
                        }

                        break;
                    case StatusSection.OwnServer:
                        if (line.StartsWith("Available network server:"))
                        {
                            currSection = StatusSection.AvailableServers;
                        }
                        else if (string.IsNullOrWhiteSpace(ownIp))
                        {
                            Match match = IPPattern.Match(line);
                            if(match.Success && match.Groups.Count > 1)
                            {
                                ownIp = match.Groups["ip"].Value;
                            }
                        }
                        break;
                    case StatusSection.AvailableServers:
                        // A line must pass the looser pattern first, and then each exact address
                        // on it is compared with ownIp. If no own IP was found, ownIp stays empty,
                        // never equals a match, and the result stays BackupServer.
                        Match availablePortMatch = IPPattern.Match(line);
                        if (availablePortMatch.Success)
                        {
                            var exactIpResult = exactIPPattern.Matches(line);
                            if(exactIpResult.Count > 0)
                            {
                                foreach(Match m in exactIpResult)
                                {
                                    if(m.Groups["ip"] != null && ownIp.Equals(m.Groups["ip"].Value))
                                    {
                                        lmStatus = LicenseManagerStatus.PrimaryServer;
                                        backupServerFound = true;
                                        break;
                                    }
                                }
                            }
                        }

                        break;
                }
            }

            PluginLogger.Instance().InfoFormat("Port Status command analysis: {0}", lmStatus);
            return lmStatus;
        }

        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header, ref long usageBytePosition)
        {
            // No request time is taken from the output, and usage is read from position 0. Returns
            // true in every case.
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }

        /// <summary>
        /// Reads forward to the first line of the form "Version X.YY of" and consumes everything
        /// before it (other lines with "Version", e.g. the cmd.exe banner, are passed). If no such
        /// line exists, the result is 6.80.
        /// </summary>
        private Version GetCodeMeterVersion(StreamReader sr)
        {
            // For "Version 7.60 of", group 2 is "7.60", which Version.Parse turns into major 7,
            // minor 60.
            var versionRegex = new Regex(@"(Version )([\d]+.[\d]+)+([\a-z]*)( of )");
            var version = new Version(6, 80);

            for (string currLine = sr.ReadLine(); currLine != null; currLine = sr.ReadLine())
            {
                if (currLine.Contains("Version"))
                {
                    var vMatch = versionRegex.Match(currLine);
                    if (!vMatch.Success)
                    {
                        continue;
                    }
                    version = Version.Parse(vMatch.Groups[2].Value);
                    PluginLogger.Instance().DebugFormat($"CodeMeter version identified as: {version}");
                    return version;
                }
            }

            PluginLogger.Instance().WarnFormat($"CodeMeter version cannot be identified. Treating as: {version}");
            return version;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            // This call consumes the stream through the version line, so the chosen analyzer
            // starts after it. If no version line exists, the analyzer sees nothing.
            Version version = GetCodeMeterVersion(licenseOutput.OutputStream);

            ILicenseManagerAnalysis lmAnalysis = new CMAnalyzer.CmFactory().FactoryMethod(version).Analyze(licenseOutput.OutputStream, _config.Timezone);
            lmAnalysis.Header.Version = version;
            return lmAnalysis;
        }

        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            // Returns PrimaryServer without reading the status output.
            return LicenseManagerStatus.PrimaryServer;
        }
    }
}
