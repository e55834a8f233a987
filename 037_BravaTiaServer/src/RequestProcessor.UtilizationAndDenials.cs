/*
 * Turns stored license quantities, sessions and denials into report data for the request handlers.
 * GetLicenseUtilization gets a usage series from GetLicenseUsage and sums how many hours each
 * in-use level was held. It turns those hours into percentages and, for large level counts, passes
 * the map to TryNarrowDownResults to thin it. CreateTotalsList turns quantity records into sorted,
 * range-clamped points, and GetLicenseUsagePerTimeRange pairs it with session levels.
 * GetLicenseUsagePerMinutes samples usage and GetMaximumQuantity once per minute. The
 * Process*Request methods read a parsed request, query repositories and hand the rows to XML or
 * response builders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlTypes;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.VO;
using BravaTia.Server.Enums;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.LicenseManager.Plugin;
using System.IO;
using BravaTia.Shared.VO;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json;
using NHibernate;
using System.Net.NetworkInformation;
using System.Data;
using SeltaNo.Shared;
using System.Collections.Concurrent;
using BravaTia.Server.Services.DataContracts;
using ServerTools = BravaTia.Server.Utils.ServerTools;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns the totals series alone when the purchased quantity changed within the range;
        /// otherwise returns a per-level map of the share of time spent at or above each in-use
        /// level.
        /// </summary>
        private static LicenseUtilizationResponse GetLicenseUtilization(List<FeatureVendorServer> featureList, RequestHeader reqHeader,
            bool ignoreWeekends, bool considerWorkingHoursOnly, DateTime startTimeUTC, DateTime endTimeUTC, 
            string custName)
        {
            var toRet = new LicenseUtilizationResponse();
            // Clamps the end to the current time, so hours after now are not counted as time at
            // some level.
            endTimeUTC = new[] { endTimeUTC, DateTime.UtcNow }.Min();
            var licenseUsageResp = new LicenseUsageReportResponse();

            licenseUsageResp.UsageReportType = LicenseUsageReportType.DateQuantities;
            licenseUsageResp.DateTimeQuantitiesSessionsDictionary = new ConcurrentDictionary<FeatureUserGroup, List<KeyValuePair<DateTime, int>>>();
            var request = new LicenseUsageReportRequest()
            {
                StartTimeUTC = startTimeUTC,
                EndTimeUTC = endTimeUTC,
                IgnoreWeekends = ignoreWeekends,
                ConsiderOnlyWorkingHours = considerWorkingHoursOnly,
                SeparateCharts = false
            };
            request.BaseInfo = new RequestBaseInfo()
            {
                UserLocalSettings = new UserLocalSettings()
                {
                    TimeFormat = reqHeader.TimeFormat,
                    TimezoneStandardName = reqHeader.TimezoneStandardName
                }
            };

            // The code below relies on this call filling Totals and
            // DateTimeQuantitiesSessionsDictionary on licenseUsageResp.
            GetLicenseUsage(licenseUsageResp, request, null, null, null, 
                new LicenseInUseRepository(custName), SeessionsAggregateResolution.Real, featureList, false);

            List<DateLevel> dateLevels;
            // Totals must hold at least one entry here, because First() throws on an empty
            // collection.
            var totalDateLevel = licenseUsageResp.Totals.First().Value;
            dateLevels = totalDateLevel;
            List<DateLevel> finalDateLevels = null;

            // With two or fewer points finalDateLevels stays null and the code goes straight to
            // the utilization calculation.
            if (dateLevels.Count > 2)
            {
                finalDateLevels = new List<DateLevel>();
                // The first point is cloned so that lifting a zero level to the next point's level
                // does not change the source list.
                DateLevel prevDl = dateLevels.First().Clone();
                if (prevDl.Level == 0)
                {
                    prevDl.Level = dateLevels[1].Level;
                }
                finalDateLevels.Add(prevDl);
                // Skips zero levels and repeats of the last kept level, but always keeps the first
                // and last points. Example: levels 0,5,5,0,7,7 become 5,7,7.
                for (int i = 1; i < dateLevels.Count - 1; i++)
                {
                    if (dateLevels[i].Level == 0 ||  dateLevels[i].Level == prevDl.Level)
                    {
                        continue;
                    }
                    finalDateLevels.Add(dateLevels[i]);
                    prevDl = dateLevels[i];
                }
                finalDateLevels.Add(dateLevels[dateLevels.Count - 1]);
            }

            // The last point is left out because it only closes the range. Example: 5,7,7 leaves
            // 5,7, two distinct levels, so the totals are returned and TotalNumberOfLicenses is
            // the number of points, here 3.
            if (!finalDateLevels.IsNullOrEmpty() && finalDateLevels.Take(finalDateLevels.Count - 1).Distinct(new LambdaComparer<DateLevel>((x, y) => x.Level == y.Level)).Count() > 1)
            {
                toRet.Totals = finalDateLevels;
                toRet.TotalNumberOfLicenses = toRet.Totals.Count;
                return toRet;
            }

            var utilizationMap = new Dictionary<int, UtilizationLevels>();
            DateTime? prevChangeDate = null;
            int prevLevel = 0;

            // Without filters the denominator is plain elapsed hours; with either filter it is
            // replaced by working hours counted in the request's time zone.
            var totalHours = endTimeUTC.Subtract(startTimeUTC).TotalHours;
            WorkingHours workingHours = null;
            if (ignoreWeekends || considerWorkingHoursOnly)
            {
                // workdaysOnly is true only when weekends are ignored and working hours are not
                // applied.
                var workdaysOnly = !considerWorkingHoursOnly && ignoreWeekends;
                var weekdayRep = new JALDERENWeekDayRepository(custName);
                workingHours = WorkingHours.Create(weekdayRep.GetList(), workdaysOnly);
                totalHours = workingHours.TotalHoursBetweenDates(TimeZoneInfo.ConvertTimeFromUtc(startTimeUTC, reqHeader.TimeZoneData), TimeZoneInfo.ConvertTimeFromUtc(endTimeUTC, reqHeader.TimeZoneData));
            }
            // If no hours fall in the range, Utilizations is returned as an empty map, which also
            // avoids dividing by zero below.
            if (totalHours > 0)
            {
                // Highest in-use level across all series. Max throws on an empty dictionary or an
                // empty series, so each must hold data.
                int maxLevel = licenseUsageResp.DateTimeQuantitiesSessionsDictionary.Max(m => m.Value.Max(v => v.Value));
                
                // One bucket per level from 0 to maxLevel inclusive, so any non-negative value in
                // the series has a bucket.
                for (int i = 0; i < maxLevel + 1; i++)
                {
                    utilizationMap.Add(i, new UtilizationLevels()
                    {
                        AggregatedLevel = 0,
                        NonAggregatedLevel = 0
                    });
                }
                

                foreach (var usage in licenseUsageResp.DateTimeQuantitiesSessionsDictionary.Values)
                {
                    if (usage == null)
                    {
                        continue;
                    }
                    foreach (var dl in usage)
                    {
                        // Only a level without a bucket, such as a negative one, reaches this
                        // branch; it is logged and ignored.
                        if (!utilizationMap.ContainsKey(dl.Value))
                        {
                            _logger.Error(string.Format("Unexpected level: {0} on date: {1}, skipped.", dl.Value, dl.Key));
                            continue;
                        }
                        // The first point only sets the starting time and level; no hours are
                        // credited for it.
                        if (prevChangeDate == null)
                        {
                            prevChangeDate = dl.Key;
                            prevLevel = dl.Value;
                            continue;
                        }
                        // The time between two consecutive points goes to the earlier point's
                        // level. Example: (10:00, 3) then (12:30, 5) adds 2.5 hours to level 3.
                        double hoursPassed;
                        if (ignoreWeekends || considerWorkingHoursOnly)
                        {
                            // workingHours is non-null on this path because it is set under the
                            // same condition above.
                            hoursPassed = workingHours.TotalHoursBetweenDates((DateTime)prevChangeDate, dl.Key);
                        }
                        else
                        {
                            hoursPassed = dl.Key.Subtract((DateTime)prevChangeDate).TotalHours;
                        }
                        utilizationMap[prevLevel].NonAggregatedLevel += hoursPassed;
                        prevChangeDate = dl.Key;
                        prevLevel = dl.Value;
                    }
                }

                if (utilizationMap.Count > 0)
                {
                    // Walks from the highest level down, so AggregatedLevel becomes the percentage
                    // of time at that level or higher. Example: 10 total hours with 2h at level 2,
                    // 3h at level 1 and 5h at level 0 gives 20, 30, 50 percent and aggregates of
                    // 20, 50, 100.
                    var sorted = utilizationMap.OrderByDescending(um => um.Key);
                    double prevAgg = 0;
                    foreach (var v in sorted)
                    {
                        v.Value.NonAggregatedLevel = v.Value.NonAggregatedLevel / totalHours * 100;
                        v.Value.AggregatedLevel += v.Value.NonAggregatedLevel + prevAgg;
                        prevAgg = v.Value.AggregatedLevel;
                    }
                    // Narrowing happens after aggregation, so the rows that remain keep cumulative
                    // values that include time at the removed levels.
                    if (maxLevel > FailedLoginTimeout)
                    {
                        TryNarrowDownResults(maxLevel, utilizationMap);
                    }
                }
            }

            toRet.Utilizations = utilizationMap;
            // Reports the highest purchased quantity across all totals series, or 0 when there are
            // none.
            toRet.TotalNumberOfLicenses = licenseUsageResp.Totals.Count > 0 ? licenseUsageResp.Totals.Max(m => m.Value.Max(t => t.Level)) : 0;

            return toRet;
        }

        /// <summary>
        /// Picks the largest factor of ten at which fewer than 10 levels off that step have
        /// non-zero time, then keeps only the multiples of that factor.
        /// </summary>
        private static void TryNarrowDownResults(int maxLevel, Dictionary<int, UtilizationLevels> utilizationMap)
        {
            // The starting factor grows with maxLevel: 10000 above 500000, 1000 above 50000, else
            // 10. The loop then divides by ten until a factor fits or 1 is reached.
            int maxNarrowingFactor = maxLevel > 500000 ? 10000 : maxLevel > 50000 ? 1000 : 10;
            int selectedNarrowingFactor = 0;
            for (int i = maxNarrowingFactor; i >= 1; i /= 10)
            {
                if (i == 1)
                {
                    selectedNarrowingFactor = 1;
                    break;
                }
                // Example: maxLevel 80000 starts at 1000; if only 7 levels that are not multiples
                // of 1000 have time, 1000 is chosen.
                if (utilizationMap.Where(u => u.Key % i != 0 && u.Value.NonAggregatedLevel != 0).Count() < 10)
                {
                    selectedNarrowingFactor = i;
                    break;
                }
            }
            // Thins only if the factor is above 1 and fewer than 6000 rows would remain. Example:
            // 80000 / 1000 = 80, so keys 0, 1000, …, 80000 stay.
            if (selectedNarrowingFactor > 1 && maxLevel / selectedNarrowingFactor < 6000)
            {
                utilizationMap.RemoveAll((key, value) => key % selectedNarrowingFactor != 0);
            }
        }

        //gets the all license sessions in use for the timeframe startTimeUTC to endTimeUTC during workdays or not
        private static LicenseUsageChartResponse GetLicenseUsagePerTimeRange(string serverName, string vendor,
            string featureName, TimeZoneInfo timezone, bool onlyWorkDays, IList<JALDERENWeekDay> workdays, DateTime startTimeUTC, 
            DateTime endTimeUTC, string version, string custName)
        {
            // Wraps the single feature in a one-element list and delegates to the list overload.
            return GetLicenseUsagePerTimeRange(new List<FeatureVendorServer>()
            { 
                new FeatureVendorServer()
                {
                    Feature = featureName,
                    Vendor = vendor,
                    Server = serverName,
                    Version = version
                } 
            }, timezone, onlyWorkDays, workdays, startTimeUTC, endTimeUTC, custName);
        }

        /// <summary>
        /// Combines purchased-quantity points from CreateTotalsList with usage levels that
        /// FeaturesUsageLogic builds from the historic sessions in the range.
        /// </summary>
        private static LicenseUsageChartResponse GetLicenseUsagePerTimeRange(List<FeatureVendorServer> featureList, 
            TimeZoneInfo timezone, bool onlyWorkDays, IList<JALDERENWeekDay> workdays, DateTime startTimeUTC, DateTime endTimeUTC,
            string custName)
        {
            LicenseInUseRepository repository = new LicenseInUseRepository(custName);
            var totalLevels = CreateTotalsList(featureList, startTimeUTC, endTimeUTC, custName);

           
            IList<LicenseSession> sessions = repository.GetHistoricSessions(startTimeUTC, endTimeUTC, featureList, null, null, null, null, null, null, null, null);
            
            FeaturesUsageLogic featureLogic = new FeaturesUsageLogic();
            var list = featureLogic.GetFeatureUsageLevels(sessions, custName);

            // Feature, vendor, server and version names are filled only when exactly one feature
            // was asked for; otherwise they are empty strings.
            LicenseUsageChartResponse toRet = new LicenseUsageChartResponse()
            {
                FeatureName = featureList.Count == 1 ? featureList[0].Feature : "",
                VendorName = featureList.Count == 1 ? featureList[0].Vendor : "",
                ServerName = featureList.Count == 1 ? featureList[0].Server : "",
                FeatureVersion = featureList.Count == 1 ? featureList[0].Version : "",
                Levels = list,
                Totals = totalLevels
            };
            return toRet;
        }

        private static List<DateLevel> CreateTotalsList(string serverName, string vendor, string featureName, 
            DateTime startTimeUTC, DateTime endTimeUTC, string version, string custName)
        {
            // Wraps the single feature in a one-element list and delegates to the list overload.
            return CreateTotalsList(new List<FeatureVendorServer>()
            {
                new FeatureVendorServer()
                {
                    Feature = featureName,
                    Vendor = vendor,
                    Server = serverName,
                    Version = version
                }
            }, startTimeUTC, endTimeUTC, custName);
        }
        /// <summary>
        /// Each point's Level is the quantity of its own record, not a running sum of overlapping
        /// records.
        /// </summary>
        private static List<DateLevel> CreateTotalsList(List<FeatureVendorServer>  Features, DateTime startTimeUTC, 
            DateTime endTimeUTC, string custName)
        {
            LicenseRepository licRep = new LicenseRepository(custName);
            IList<LicenseQuantity> licenseQuantities = licRep.GetLicenseQuantities(Features, startTimeUTC, endTimeUTC);
            
            //converting the license quantities to license sessions
            List<LicenseSessionDate> licSessionDates = new List<LicenseSessionDate>();
            
            // Each quantity record gives a start point at DateFromUTC and an end point at
            // DateToUTC, or at endTimeUTC when the record has no end.
            foreach (var lq in licenseQuantities)
            {
                LicenseSessionDate session = new LicenseSessionDate()
                {
                    NumOfLicenses = lq.Quantity,
                    TimeUTC = lq.DateFromUTC,
                    TypeOfSession = LicenseSessionType.Start
                };
                
                licSessionDates.Add(session);

                if (lq.DateToUTC != null)
                {
                    session = new LicenseSessionDate()
                    {
                        NumOfLicenses = lq.Quantity,
                        TimeUTC = (DateTime)lq.DateToUTC,
                        TypeOfSession = LicenseSessionType.End
                    };
                    licSessionDates.Add(session);
                }
                else
                {
                    session = new LicenseSessionDate()
                    {
                        NumOfLicenses = lq.Quantity,
                        TimeUTC = endTimeUTC,
                        TypeOfSession = LicenseSessionType.End
                    };
                    licSessionDates.Add(session);
                }
            }
	        //sort sessions by time
            licSessionDates = licSessionDates.OrderBy(f => f.TimeUTC).ToList();
            // OrderBy is stable, so points with equal times keep the order in which they were
            // added.
            List<DateLevel> levelsList = new List<DateLevel>();
            if (licSessionDates != null && licSessionDates.Count > 0)
            {
                for (int i = 0; i < licSessionDates.Count; i++)
                {
                    levelsList.Add(new DateLevel() { DateUTC = licSessionDates[i].TimeUTC, Level = licSessionDates[i].NumOfLicenses });
                }
            }

            // if there are sessions that started (ended) before startTime (after endTime) change their time to startTime (endTime)
            foreach (var sess in levelsList)
            {
                // Clamping is monotonic, so the list stays sorted. Example: a record starting
                // before the range starts at startTimeUTC.
                if (sess.DateUTC < startTimeUTC)
                {
                    sess.DateUTC = startTimeUTC;
                }
                else if (sess.DateUTC > endTimeUTC)
                {
                    sess.DateUTC = endTimeUTC;
                }
            }

            return levelsList;
        }
        
        //gets the licenses in use per minutes (used for the LicenseHistory report including the user details)
        public static List<LicenseUsageResponse> GetLicenseUsagePerMinutes(string serverName, string productName,
            TimeZoneInfo timezone, bool onlyWorkDays, IList<JALDERENWeekDay> workdays, DateTime startTimeUTC, 
            DateTime endTimeUTC, string vendor, string version, string custName)
        {
            
            // Builds one row per minute from startTimeUTC up to the earlier of endTimeUTC and now,
            // plus a final row at endTimeUTC. Each row costs one repository query.
            List<LicenseUsageResponse> toRet = new List<LicenseUsageResponse>();

            LicenseInUseRepository repository = new LicenseInUseRepository(custName);
            LicenseRepository licRep = new LicenseRepository(custName);
            //getting the quantities
            IList<LicenseQuantity> quantities = licRep.GetLicenseQuantities(serverName, vendor, productName, startTimeUTC, endTimeUTC, version);

            // The loop also stops at the current time, so future minutes are never sampled.
            for (DateTime date = startTimeUTC; date < endTimeUTC && date < DateTime.UtcNow; date = date.AddMinutes(1))
            {
                // A minute is kept when no work-day filter is set, or when the filter is set,
                // workdays is non-null and the minute falls on a work day; with the filter set and
                // workdays null, no minute is kept.
                if ((onlyWorkDays && workdays != null 
                    && ServerTools.IsInWorkDay(date, timezone, workdays.ToList())) || !onlyWorkDays)
                {
                    // The quantity window is one minute, cut short at endTimeUTC.
                    DateTime resolutionToDate = ((date.AddMinutes(1) > endTimeUTC) ? endTimeUTC : date.AddMinutes(1));
                    int numOfLicenses =
                        repository.GetNumOfLicensesAtATime(serverName, productName, date, vendor, version);
                    int quantity = GetMaximumQuantity(quantities, date, resolutionToDate);
                    _logger.Debug(string.Format("A minute {0}. Server {1}. Vendor {2}. Feature {3}. Value {4}",
                        date.ToString("G"), serverName, vendor, productName, numOfLicenses));
                    // To is always set to SqlDateTime.MinValue; only From marks the minute.
                    toRet.Add(new LicenseUsageResponse()
                        {
                            FeatureName = productName,
                            From = date,
                            Level = numOfLicenses,
                            Quantity = quantity,
                            ServerName = serverName,
                            To = SqlDateTime.MinValue.Value,
                            VendorName = vendor,
                            FeatureVersion = version
                        }
                    );
                }
            }
            
            //the last minute
            if ((onlyWorkDays && workdays != null 
                && ServerTools.IsInWorkDay(endTimeUTC, timezone, workdays.ToList())) || !onlyWorkDays)
            {
                // The final row is taken at endTimeUTC itself with a one-minute quantity window
                // after it, and is not bounded by the current time.
                int numOfLicenses = repository.GetNumOfLicensesAtATime(serverName, productName, endTimeUTC, vendor, version);
                int quantity = GetMaximumQuantity(quantities, endTimeUTC, endTimeUTC.AddMinutes(1));
                
                _logger.Debug(string.Format("A minute {0}. Server {1}. Vendor {2}. Feature {3}. Value {4}",
                    endTimeUTC.ToString("G"), serverName, vendor, productName, numOfLicenses));
                toRet.Add(new LicenseUsageResponse()
                {
                    FeatureName = productName,
                    From = endTimeUTC,
                    Level = numOfLicenses,
                    Quantity = quantity,
                    ServerName = serverName,
                    To = SqlDateTime.MinValue.Value,
                    VendorName = vendor,
                    FeatureVersion = version
                });
            }
            return toRet;

        }

        //calculates the maximun number of possible usages
        private static int GetMaximumQuantity(IList<LicenseQuantity> quantities, DateTime curDate, DateTime resolutionToDate)
        {
            int toRet = 0;
            // Example: a record of 5 for 8:00–9:00 and an open-ended record of 3 from 8:30 both
            // overlap 8:59–9:00, giving 8. A window with no overlap gives 0.
            IList<LicenseQuantity> qs = quantities.Where(qua => qua.DateFromUTC < resolutionToDate && (qua.DateToUTC == null || qua.DateToUTC > curDate)).ToList();

            if (qs.Count == 0)
            {
                toRet = 0;
                _logger.Debug("");
            }
            else if (qs.Count == 1)
            {
                toRet = qs[0].Quantity;
            }
            else
            {
                toRet = qs.Select(q => q.Quantity).Sum();
            }

            return toRet;
        }
        
        /// <summary>
        /// Returns either an XML error message or the transformed not-in-use report.
        /// </summary>
        public static string ProcessLicenseNotInUseRequest(XmlAnalyzer analyzer, bool isLiveMonitoringVersion, List<int> deniedServersIds)
        {
            var request = analyzer.GetLicenseNotInUseRequest();
            var exportToCsv = analyzer.ReqHeader.XslFormat == CsvFormat;
            // For CSV export both paging fields are set to -1, and the total count query is
            // skipped further down.
            if (exportToCsv)
            {
                request.Paging.StartRecord = -1;
                request.Paging.NumOfRecord = -1;
            }
            if (isLiveMonitoringVersion)
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");

            // Rejects a request that names a time zone the header could not resolve; an empty or
            // blank name passes.
            if (analyzer.ReqHeader.TimezoneStandardName != null && analyzer.ReqHeader.TimezoneStandardName.Trim() != "" && analyzer.ReqHeader.TimeZoneData == null)
                return XMLBuilder.BuildErrorMessage(string.Format("Unknown time zone: {0}", analyzer.ReqHeader.TimezoneStandardName));

            _logger.Info(string.Format("Getting response for LicenseNotInUse request - Server: {0}, Vendor: {1}, Start Date: {2}, End Date: {3}", request.ServerName, request.Vendor, request.StartTimeUTC.ToLongDateString(), request.EndTimeUTC.ToLongDateString()));
            var repository = new LicenseRepository(analyzer.CustomerName);
            IList<LicenseNotInUseResponse> licRecords = repository.GetLicenseNotInUse(request, deniedServersIds);
            long totalCount = 0;
            if (!exportToCsv)
            {
                // The total count is fetched only for paged (non-CSV) output; otherwise it stays
                // 0.
                totalCount = repository.GetTotalLicenseNotInUse(request, deniedServersIds);
            }

            var packetStr = XMLBuilder.BuildLicenseNotInUseMessage(licRecords, exportToCsv, totalCount);
            return Transform(packetStr, MessageTypes.LicenseNotInUse, analyzer, null);
        }

        /// <summary>
        /// Fetches a page of denials and, for on-screen results, their total count and which true
        /// denials are pending.
        /// </summary>
        public static object ProcessDenialsRequest(IAnalyzer analyzer, bool isLiveMonitoringVersion, List<int> deniedServersIds)
        {
            if (isLiveMonitoringVersion)
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");
            
            var request = analyzer.GetDenialsRequest();
            var repository = new DenialRepository(analyzer.CustomerName);
            // The page query takes its export flag from the analyzer, while the count and pending
            // lookup are gated by request.BaseInfo.IsExport.
            var denials = repository.GetDenialsPerPage(request, analyzer.IsExport, deniedServersIds);
            long totalCount = 0;

            IList<int> pendingIds = null;
            if (!request.BaseInfo.IsExport)
            {
                totalCount = repository.GetTotalDenials(request, deniedServersIds, true);

                if (!denials.IsNullOrEmpty() && denials.Count <= 1000)//if there are less than 1000 denials, get pending
                {
                    var pendingDenialRepository = new PendingDenialRepository(analyzer.CustomerName);
                    // Only denials with TrueDenial status are checked for pending entries;
                    // pendingIds stays null otherwise.
                    pendingIds = pendingDenialRepository.GetPendingIds(denials.Where(r => r.Status == DenialStatus.TrueDenial).Select(r => r.DenialID).ToList());
                }
            }
            return ResponseBuilder.BuildDenialMessage(analyzer, MessageTypes.Denials, denials, totalCount, analyzer.ReqHeader, analyzer.CustomerName, pendingIds);
        }

        /// <summary>
        /// Loads every component of one denial series by its ID, with no paging, and builds a
        /// failed-checkouts report from it.
        /// </summary>
        public static object ProcessDenialSeriesRequest(IAnalyzer analyzer, bool isLiveMonitoringVersion)
        {
            if (isLiveMonitoringVersion)
                return XMLBuilder.BuildErrorMessage("This feature is available only at the full version of BravaTia");

            var request = analyzer.GetDenialSeriesRequest();
            var repository = new DenialRepository(analyzer.CustomerName);
            var denials = repository.GetDenialSeriesComponentsById(request.ID);
            // The count is the number of components returned, or 0 when the repository returns
            // null.
            var count = denials != null ? denials.LongCount() : 0;

            IList<int> pendingIds = null;
            if (!denials.IsNullOrEmpty() && denials.Count <= 1000)//if there are less than 1000 denials, get pending
            {
                var pendingDenialRepository = new PendingDenialRepository(analyzer.CustomerName);
                pendingIds = pendingDenialRepository.GetPendingIds(denials.Where(r => r.Status == DenialStatus.TrueDenial).Select(r => r.DenialID).ToList());
            }
            return ResponseBuilder.BuildDenialMessage(analyzer, MessageTypes.SeriesFailedCheckoutsReport, denials, count, analyzer.ReqHeader, analyzer.CustomerName, pendingIds);
        }
    }
}
