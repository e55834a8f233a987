/*
 * Periodically looks for denials that a user followed, within a tolerance interval, by taking the
 * same feature and vendor from a different license server of the same license-manager type. Start
 * reads the tolerance from the customer's config and arms a System.Timers.Timer. Each tick
 * disables the timer, runs DoWork and re-arms it unless Stop was called. DoWork groups related
 * servers by type, pages through pending denials per type and matches them to license usage
 * through MatchDenialToUsage. It then hands the matched denial IDs to the denial repository and
 * removes pending entries. The last-run time is static and shared by every instance, while
 * per-server query dates are kept per instance.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;

namespace BravaTia.Server.Logic
{
    public class DenialsClassifier
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(DenialsClassifier));

        private Timer _dcTimer;
        
        /// <summary>
        /// Set by Stop and checked before and after each pass, so a stopped classifier does not
        /// re-arm its timer.
        /// </summary>
        private bool _shouldStop;

        /// <summary>
        /// Tolerance in seconds; it widens the query windows in DoWork and bounds the usage start
        /// window in MatchDenialToUsage.
        /// </summary>
        private int _denialUsageToleranceInterval;

        /// <summary>
        /// Static, so classifiers for different customers share one run clock and one customer's
        /// pass affects the next mode chosen by the others.
        /// </summary>
        private static DateTime? lastFullRunEnd = null;

        /// <summary>
        /// Last recorded successful-query time per server ID; it is read and written only in
        /// non-deleting passes.
        /// </summary>
        private Dictionary<int, DateTime?> serversRecentSuccessfulQueryDateUTC = new Dictionary<int, DateTime?>();

        private string _customerName;

        public DenialsClassifier(string custName)
        {
            _customerName = custName;
        }

        #region Denial Classifier timer
        private void StartDenialsClassifierTimer()
        {
            try
            {
                // read denial usage tolerance interval from settings
                string denialUsageToleranceInterval = CustomerMapper.Map.Count > 0 ? CustomerMapper.Map[_customerName].Config.Get("denial_usage_tolerance_interval") : null;
                int defDenialUsageToleranceInterval = 60;

                if (denialUsageToleranceInterval == null)
                {
                    _logger.ErrorFormat("The config value: denial_usage_tolerance_interval is missing. Using default value: {0} seconds",
                        defDenialUsageToleranceInterval);
                    _denialUsageToleranceInterval = defDenialUsageToleranceInterval;
                }
                else
                {
                    // A value that does not parse as an integer throws here, and the catch below
                    // logs it and leaves the timer uncreated, so no pass ever runs.
                    _denialUsageToleranceInterval = Convert.ToInt32(denialUsageToleranceInterval.Trim());
                }

                _dcTimer = new Timer(60000); // wait for one minute so the service won't get stack on startup

                _dcTimer.Elapsed += new ElapsedEventHandler(DenialsClassifierTimer_Elapsed);
                _dcTimer.Enabled = true;
                _dcTimer.Start();
            }
            catch (Exception ex)
            {
                _logger.Error("Error initializing timer.", ex);
            }
        }

        private void DenialsClassifierTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (System.Threading.Thread.CurrentThread.Name == null)
            {
                System.Threading.Thread.CurrentThread.Name = "DenialsClassifierTimer Thread";
            }
            // Keeping the timer disabled for the whole pass stops ticks from overlapping, since
            // Elapsed is raised on thread-pool threads.
            _dcTimer.Enabled = false;

            if (_shouldStop == false)
            { 
                DoWork();

                if (_dcTimer.Interval != 180000)
                {
                    // Only the first tick waits 60 seconds; every later pass starts 180 seconds
                    // after the previous one finished.
                    _dcTimer.Interval = 180000;
                }
                
                // Checked again because Stop may have been called while DoWork was running.
                if (_shouldStop == false)
                {
                    _dcTimer.Enabled = true;
                }
            }
        }

        #endregion

        private void DoWork()
        {
            try
            {
                _logger.Info("Starting denials classifier");

                bool isFullRun = true;

                // Trace: the first pass is deleting and sets the clock to now minus 2 hours; the
                // next pass sees that clock plus 1 hour is already past, runs non-deleting and
                // resets the clock to now; later passes stay deleting until an hour has gone by,
                // giving roughly one non-deleting pass per hour.
                if (lastFullRunEnd != null && lastFullRunEnd.Value.AddHours(1) < DateTime.UtcNow)
                {
                    isFullRun = false;
                    _logger.Info("Running denials classifier in none deleting mode");
                }
                else
                {
                    _logger.Info("Running denials classifier in regular mode");
                }

                LicenseServerRepository licenseServerRepository = new LicenseServerRepository(_customerName);
                LicenseInUseRepository licenseInUseRepository = new LicenseInUseRepository(_customerName);
                LicenseRepository licenseRepository = new LicenseRepository(_customerName);
                PendingDenialRepository pendingDenialRepository = new PendingDenialRepository(_customerName);
                DenialRepository denialRepository = new DenialRepository(_customerName);

                IList<LicenseServer> servers = licenseServerRepository.GetAll();
                var serversSet = licenseServerRepository.GetRelatedServers();

                // In non-deleting passes, servers are filtered against the dates recorded in
                // earlier non-deleting passes.
                if (isFullRun == false)
                {
                    List<SlimLicenseServer> serversThatQueriedSinceLastTime = new List<SlimLicenseServer>();

                    foreach (var currServer in serversSet)
                    {
                        // Save query date in case won't exist or won't be the same as the current server's
                        if (serversRecentSuccessfulQueryDateUTC.Keys.Contains(currServer.ID) == false)
                        {
                            serversRecentSuccessfulQueryDateUTC.Add(currServer.ID, currServer.RecentSuccessfulQueryDateUTC);
                        }
                        else
                        {
                            // A server whose date is unchanged since it was last recorded is
                            // dropped from this pass; a changed date is recorded and the server
                            // stays.
                            if (serversRecentSuccessfulQueryDateUTC[currServer.ID] == currServer.RecentSuccessfulQueryDateUTC)
                            {
                                serversThatQueriedSinceLastTime.Add(currServer);
                            }
                            else
                            {
                                serversRecentSuccessfulQueryDateUTC[currServer.ID] = currServer.RecentSuccessfulQueryDateUTC;
                            }
                        }
                    }

                    foreach (var currServer in serversThatQueriedSinceLastTime)
                    {
                        serversSet.Remove(currServer);
                    }
                }



                var slimGroupedServersByLMType = serversSet.GroupBy(x => x.LmType);

                IList<int> denialsToUpdate = new List<int>();

                foreach (var serversGroup in slimGroupedServersByLMType)
                {
                    // With a single server no cross-server usage can exist, so the group is never
                    // classified, and its pending entries are deleted only in deleting passes.
                    if (serversGroup.Count() == 1) // Remove all pending denials when there's only one server in the group
                    {
                        if (isFullRun == true)
                        {
                            pendingDenialRepository.RemoveForServer(serversGroup.First().ID);
                        }
                        continue;
                    }

                    // LINQ Min over nullable dates skips nulls and yields null only when every
                    // date is null, hence the separate any-null test below.
                    DateTime? recentQueryDateUTC = serversGroup.Min(x => x.RecentSuccessfulQueryDateUTC);


                    if (recentQueryDateUTC == null ||
                        serversGroup.Where(x => x.RecentSuccessfulQueryDateUTC == null).Count() > 0
                        || recentQueryDateUTC.Value < DateTime.UtcNow.AddDays(-7))
                    {
                        // The window start is clamped to at most 7 days back, and also falls back
                        // to 7 days ago whenever any server in the group has no successful query.
                        recentQueryDateUTC = DateTime.UtcNow.AddDays(-7);
                    }

                    // Example: tolerance 60 with the earliest query at 10:00 gives a window start
                    // of 09:59.
                    DateTime? minDateUTC = recentQueryDateUTC.Value.AddSeconds(_denialUsageToleranceInterval * -1);

                    // Get requests from "pending denials" which of the current LM type
                    string lmType = serversGroup.First().LmType;

                    IList<PendingDenial> pendingRequest = pendingDenialRepository.GetNextChunk(lmType,
                                                                                    minDateUTC);

                    bool isFirst = true;
                    // Loop until: no more pending denials left OR BOTH
                    // - couldn't find a full chunk
                    // - didn't filter any of the first chunk
                    while (pendingRequest != null
                            && pendingRequest.Count() > 0 && (pendingRequest.Count() >= 1000 || isFirst))
                    {
                        isFirst = false;

                        // Group pending requests by feature and vendor
                        var groupedPendingRequests = pendingRequest.GroupBy(x => new { x.FeatureName, x.Vendor });  /* Short grouped by feature and vendor */
                        // Go over groups 
                        foreach (var pendingRequestGroup in groupedPendingRequests)
                        {
                            // Check date range: from denial date minus vendor tolerance interval to denial date plus tolerance interval
                            // Take event of the same - vendor, feature, and version
                            DateTime minFeatureDenialDateUTC = pendingRequestGroup.Min(x => x.DenialDateUTC);
                            DateTime maxFeatureDenialDateUTC = pendingRequestGroup.Max(x => x.DenialDateUTC);
                            // Example: denials at 10:00 and 10:05 with tolerance 60 search
                            // licenses used between 10:00 and 10:06.
                            DateTime maxDateUTC = maxFeatureDenialDateUTC.AddSeconds(_denialUsageToleranceInterval);

                            IList<int> usedLicenseIDs = licenseRepository.GetByParentServerFeatureVendor(
                                pendingRequestGroup.Key.FeatureName,
                                pendingRequestGroup.Key.Vendor,
                                lmType,
                                minFeatureDenialDateUTC,
                                maxDateUTC);

                            // Without any licenses of this feature and vendor in the window, none
                            // of the group's denials can match, so the group is skipped.
                            if (usedLicenseIDs != null && usedLicenseIDs.Count() > 0)
                            {
                                // Go over pending requests
                                foreach (var currentPendingRequestGroup in pendingRequestGroup)
                                {
                                    // Take all users licenses where date is in the same range and Match username in RequestGroup
                                    // Include licenses if not assigned to denial
                                    IList<SlimServerUsage> slimLicensesInUse = licenseInUseRepository.GetByServersWorkstationUserID(
                                        usedLicenseIDs.ToList(),
                                        currentPendingRequestGroup.UserID,
                                        currentPendingRequestGroup.Workstation,
                                        minFeatureDenialDateUTC,
                                        maxDateUTC);

                                    if (slimLicensesInUse != null && slimLicensesInUse.Count() > 0)
                                    {
                                        // Go over request in group
                                        var pendingRequestWithSameUser = pendingRequestGroup.Where(x => x.UserID == currentPendingRequestGroup.UserID);
                                        foreach (var request in pendingRequestWithSameUser)
                                        {
                                            // Add denial ID to denialsIds
                                            if (denialsToUpdate.Contains(request.DenialID) == false && MatchDenialToUsage(slimLicensesInUse, request, servers))
                                            {
                                                denialsToUpdate.Add(request.DenialID);
                                                _logger.Debug(string.Format("Found usage for denial ID: {0}", request.DenialID));
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // remove requests from pending denials
                        if (isFullRun == true)
                        {
                            // Deleting passes drop the whole chunk, matched or not, while
                            // non-deleting passes drop only matched entries and leave the rest
                            // pending for later passes.
                            pendingDenialRepository.RemoveRange(pendingRequest);
                        }
                        else
                        {
                            pendingDenialRepository.RemoveRange(pendingRequest.Where(x => denialsToUpdate.Contains(x.DenialID)));
                        }

                        // Get next chunk
                        pendingRequest = pendingDenialRepository.GetNextChunk(lmType, minDateUTC, pendingRequest.Last().DenialDateUTC, pendingRequest);
                    }
                }


                // Write all denials Ids to DB
                if (denialsToUpdate.Count() > 0)
                {
                    // Matched IDs from all server types are written in one call at the end of the
                    // pass.
                    denialRepository.UpdateDenialsAsServerJumpFalse(denialsToUpdate.ToList());
                }

                try
                {
                    _logger.Debug("Deleting pending messages for non relevant servers");

                    // Servers not flagged with the character '1' for both related servers and
                    // enabled have their pending entries deleted on every pass, whatever the mode.
                    var nonRelevantServers = servers.Where(x => x.RelatedServersExist != '1' || x.Enabled != '1');

                    foreach(var currServer in nonRelevantServers)
                    {
                        pendingDenialRepository.RemoveForServer(currServer.ID);
                    }

                }
                catch(Exception e)
                {
                    // A failure here is logged without failing the pass, so the run clock below is
                    // still updated.
                    _logger.Error("Error deleting pending denials for non relevant servers", e);
                }

                if (lastFullRunEnd == null)
                {
                    lastFullRunEnd = DateTime.UtcNow.AddHours(-2);
                }
                else if (isFullRun == false)
                {
                    lastFullRunEnd = DateTime.UtcNow;
                }

                _logger.Info("Ending denials classifier");

            }
            catch (Exception ex)
            {
                // Any exception ends the pass without updating the run clock; the timer handler
                // still re-arms the timer afterwards.
                _logger.Error("Error classifying denials", ex);
            }
        }

        /// <summary>
        /// A denial matches when some usage started no earlier than the denial and within the
        /// tolerance after it, on a host or port different from the first LM host of the denial's
        /// server. Example: a denial at 10:00:00 on host A port 27000 with tolerance 60 matches
        /// usage starting 10:00:30 on host B, but not the same usage on A port 27000.
        /// </summary>
        private bool MatchDenialToUsage(IList<SlimServerUsage> licenseInUse, PendingDenial pendingDenial,
            IList<LicenseServer> allServers)
        {
            string denialHost = "UnknownHostname";
            int denialPort = -1;

            // If the server or its host is not found, the placeholder host and port -1 make the
            // host-or-port test true for any usage, so only the time window decides.
            var server = allServers.Where(x => x.ID == pendingDenial.ServerID).FirstOrDefault();

            if (server != null)
            {
                var lmHost = server.LMHosts.FirstOrDefault();

                if (lmHost != null)
                {
                    denialHost = lmHost.Hostname;
                    denialPort = lmHost.Port;
                }
            }

            // Both ends of the time window are inclusive.
            return licenseInUse.Any(usage =>
                        usage.StartTime >= pendingDenial.DenialDateUTC
                        && usage.StartTime <= pendingDenial.DenialDateUTC.AddSeconds(_denialUsageToleranceInterval)
                        && (usage.ServerName != denialHost || usage.ServerPort != denialPort));
        }

        /// <summary>
        /// Calling Stop before Start leaves the stop flag set, so the first tick does nothing and
        /// the timer is never re-armed.
        /// </summary>
        internal void Start()
        {
            StartDenialsClassifierTimer();
        }

        internal void Stop()
        {
            _shouldStop = true;

            if (_dcTimer != null)
            {
                _dcTimer.Stop();
            }
        }
    }
}
