/*
 * Turns the combined text output of the query tool into a license analysis. InitInternal caches
 * the first configured host's name and port. AnalyzeNodeStatus scans status output for a marker
 * line. AnalyzeOutput hands the stream to an LSDYNAParser and turns each parsed program into a
 * feature with its in-use sessions. Each session's start time comes from the parser's
 * running-program table, looked up by a key the parser builds from the host entry; sessions with
 * no match are logged and dropped. Log lines go to a second parser instance, and the other
 * unsupported overrides throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Analyze;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common.Enums;


namespace BravaTia.LicenseManager.Plugin.LSDYNA
{
    public class LSDYNAAnalyzer : LicenseManagerAnalyzer
    {
        /// <summary>
        /// Name and port of the first configured license host, stamped on every license-in-use
        /// record; they keep their defaults (empty, 0) when no host is configured.
        /// </summary>
        protected string _serverName = "";
        protected int _serverPort;
        protected override void InitInternal(ILicenseManagerConfig licenseManagerConfig, AdditionalParams additionalParams)
        {
            // The base initialization runs before _config.BaseServer is read below.
            base.InitInternal(licenseManagerConfig, additionalParams);

            // Only the first host is used; a null server or an empty host list leaves the fields
            // untouched.
            if (_config.BaseServer != null && _config.BaseServer.LMHosts.Count > 0)
            {
                _serverName = _config.BaseServer.LMHosts[0].Hostname;
                _serverPort = _config.BaseServer.LMHosts[0].Port;
            }
        }

        /// <summary>
        /// Starts at DAEMON_UP and upgrades to UP at the first line containing either marker
        /// phrase, stopping the read there so later lines stay unread; if the stream ends with no
        /// marker, DAEMON_UP is returned.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeNodeStatus(StatusCommandOutput statusOutput, LicenseManagerNode lmNode, List<string> hostSynonyms)
        {
            //since we execute "localhost" we can consider the daemon is up.
            LicenseManagerStatus status = LicenseManagerStatus.DAEMON_UP;
            string line;
            while ((line = statusOutput.OutputStream.ReadLine()) != null)
            {
                PluginLogger.Instance().Debug(line);
                if (line.Contains("Running Programs") || line.Contains("No programs running"))
                {
                    PluginLogger.Instance().Debug("Match found - setting status to LicenseManagerStatus.UP");
                    status = LicenseManagerStatus.UP;
                    break;
                }
            }
            return status;
        }

        /// <summary>
        /// Sets no request time and a usage position of 0, and always returns true.
        /// </summary>
        protected override bool PreAnalyzeGetUsagePosition(LicenseOutput licenseOutput, ref ILicenseManagerHeader header,
            ref long usageBytePosition)
        {
            header.RequestTimeUtc = null;
            usageBytePosition = 0;
            return true;
        }

        protected override ILicenseManagerAnalysis AnalyzeOutput(LicenseOutput licenseOutput, bool readingLicenseFile)
        {
            ILicenseManagerAnalysis analysis = new LicenseManagerAnalysis();
            analysis.Header.RequestTimeUtc = null;

            // This parser is built with true, while AnalyzeLogActions builds its own with false.
            LSDYNAParser parser = new LSDYNAParser(true);
            
            // The year is taken after converting the UTC execution time into the configured zone,
            // so a run just after midnight UTC on New Year's Day yields the previous year in a
            // zone west of UTC.
            int Year = TimeZoneInfo.ConvertTimeFromUtc(licenseOutput.ExecutionTime, _config.Timezone).Year;
            parser.Parse(licenseOutput.OutputStream, Year);   // parsing the output of the processes

            analysis.Header.Status = parser.Status;
            // The description is "ok" whatever status the parser reported.
            analysis.Header.StatusDescription = new OutputState { Message = "ok" };

            foreach(LSDYNAParser.LicenseInfo licenseInfo in parser.LicenseInfos)  // for each "max" in qrun -s output
            {
                ILicenseManagerFeature feature = new LicenseManagerFeature();

                feature.ActiveLicenses = new List<ILicenseInUse>();
                feature.Vendor = "LSDYNA";
                feature.Name = licenseInfo.Program;
                // Quantity is the parsed maximum, and a single expiration entry carries that whole
                // quantity.
                feature.Quantity = licenseInfo.Max;
                feature.ExpirationDates = new List<IExpirationDate>();
                feature.ExpirationDates.Add(new FeatureExpirationDate
                {
                    ExpirationDate = licenseInfo.Expiration,
                    Quantity = feature.Quantity
                });
                // Every feature, and every session under it, is typed Commercial.
                feature.LicenseType = LicenseTypes.Commercial;

                foreach (LSDYNAParser.LicenseInfoHost licenseInfoHost in licenseInfo.Hosts)  // foreach "host" under each "max"
                {
                    ILicenseInUse licenseInUse = new LicenseUsage();
                    licenseInUse.LicenseType = feature.LicenseType;
                    licenseInUse.ServerName = _serverName;
                    licenseInUse.ServerPort = _serverPort;
                    // Host is split on '@': "1234@ws01" gives workstation "ws01" and handle 1234;
                    // a non-integer first part leaves Handle unset, only the second part is kept
                    // when there are more, and a host with no '@' becomes the workstation name as
                    // is.
                    string[] hostAttributes = licenseInfoHost.Host.Split("@".ToCharArray());
                    if (hostAttributes.Length > 1)
                    {
                        licenseInUse.WorkstationName = hostAttributes[1];
                        int junk;
                        if (Int32.TryParse(hostAttributes[0], out junk))
                        {
                            licenseInUse.Handle = junk;
                        }

                    }
                    else
                    {
                        licenseInUse.WorkstationName = licenseInfoHost.Host;
                    }
                    // Licenses in use equal the host's process count; nothing is counted as
                    // borrowed.
                    licenseInUse.NumOfLicenses = licenseInfoHost.NumProcs;
                    licenseInUse.LicenseUser = new BravaTia.LicenseManager.Plugin.Common.User(licenseInfoHost.User);
                    licenseInUse.Borrowed = 0;

                    bool isAdded = false;
                    // A blank key skips the lookup; a matching running program supplies the start
                    // time, which is held in the configured zone and converted to UTC.
                    string runningProgramKey = parser.CreateRunningProgramKey(licenseInfoHost);
                    if (!String.IsNullOrWhiteSpace(runningProgramKey))
                    {
                        LSDYNAParser.RunningProgram theProgram;
                        if (parser.RunningPrograms.TryGetValue(runningProgramKey, out theProgram))
                        {
                            DateTime theProgramStarted = TimeZoneInfo.ConvertTimeToUtc(theProgram.Started, _config.Timezone);
                            licenseInUse.LmStartTime = theProgramStarted;
                            isAdded = true;
                        }
                    }

                    // Sessions without a matching running program are logged and skipped, so a
                    // feature can be added with no active licenses.
                    if (!isAdded)
                    {
                        PluginLogger.Instance().ErrorFormat("LicenseInUse Start Time is missing, ignoring LicenseInUse: Feature<{0}>, {1}.", licenseInfo.Program, licenseInfoHost);
                        continue;
                    }

                    feature.ActiveLicenses.Add(licenseInUse);

                }

                analysis.Features.Add(feature);
            }

            return analysis;
        }

        #region Abstract Methods Not Implemented

        /// <summary>
        /// Throws NotImplementedException; status output is read in this class only by
        /// AnalyzeNodeStatus.
        /// </summary>
        protected override LicenseManagerStatus AnalyzeStatus(StatusCommandOutput statusOutput)
        {
            throw new NotImplementedException();
        }

        public override IList<ILogAction> AnalyzeDenials(DateTime queryDateTime, TimeZoneInfo licSrvTimezone, string denialsData)
        {
            // We dont analyze denials for LSDYNA
            throw new NotImplementedException();
        }

        public override IList<IAuditLogAction> AnalyzeAuditLogActions(string[] auditLogActionData)
        {
            //We dont analyze AuditLogs for LSDYNA
            throw new NotImplementedException();
        }

        /// <summary>
        /// Ignores lmServerTimestamp and vendor; a parser built with false turns the raw lines into
        /// log actions using the configured time zone.
        /// </summary>
        public override IList<ILogAction> AnalyzeLogActions(DateTime lmServerTimestamp, string[] logActionData, string vendor)
        {
            LSDYNAParser parser = new LSDYNAParser(false);
            return parser.AnalyzeLogData(logActionData, _config.Timezone);
        }

        protected override IList<ILicense> AnalyzeLicenseFiles(List<string> fileContents)
        {
            //Not Supported
            throw new NotImplementedException();
        }
        protected override IList<IFeature> AnalyzeLicenseFiles2Pools(List<string> fileContents)
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
