/*
 * Builds license usage report data and serves NNU lookups for one customer. GetLicenseUsage loads
 * historic sessions and, if asked, current sessions, clips them to the request window and pads
 * gaps with zero-level sessions. It passes them through UsageLevels to get either per-moment
 * quantities (Real resolution) or per-period aggregates. It does the same for the licensed
 * quantities (totals) and stores each result under a single FeatureUserGroup key in the response
 * dictionaries. ValidateRequestParameters checks a usage request in a fixed order and reports only
 * the first failure. The NNU methods read the customer's FeaturesStatisticsCache, filtered by
 * denied servers, and turn any exception into a GeneralServerError response.
 */
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.NNU;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.VO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Group = BravaTia.Server.DAL.Domain.Group;
using Project = BravaTia.Server.DAL.Domain.Project;
using User = BravaTia.Server.DAL.Domain.User;
using SlimLicenseServer = BravaTia.Server.Services.DataContracts.SlimLicenseServer;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        #region

        /// <summary>
        /// handles licenses usage for usage report
        /// </summary>
        private static void GetLicenseUsage(
            LicenseUsageReportResponse response,
            LicenseUsageReportRequest request,
            List<User> users,
            List<Group> groups,
            List<Project> projects,
            LicenseInUseRepository repository,
            SeessionsAggregateResolution resolution,
            List<FeatureVendorServer> features,
            bool considerWorkingHourForRealResolution = false
            )
        {
            // Key shared by all three response dictionaries for this call; only element 0 of
            // groups or features is read, so each call yields one chart and the chosen list must
            // be non-empty, or the index throws outside every try block.
            FeatureUserGroup totalKey = new FeatureUserGroup();

            // Used only to label error log messages.
            string usageOwner = string.Empty;
            if (request.SeparateChartsForGroups)
            {
                totalKey.Group = GroupVO.CopyFrom(groups[0]);
                usageOwner = $"group: {groups[0].GroupName}";
            }
            else
            {
                totalKey.FeatureVendorServer = features[0];
                usageOwner = $"feature: {features[0].Feature}";
            }

            // Stays null unless reservations are excluded; the same value is passed to both the
            // historic and the current session queries.
            IList<User> reserversUsers = null;
            if (request.ExcludeUnconsumedReservations)
            {
                // Takes the customer from the request's BaseInfo, while the other repositories
                // here use repository.CustomerName.
                UserRepository userRepository = new UserRepository(request.BaseInfo.CustomerId);
                reserversUsers = userRepository.GetByPrefix(Tools.ReservingUserNamePrefix, false);
            }

            IList<LicenseSession> totalSessions = repository.GetHistoricSessions(request.StartTimeUTC, request.EndTimeUTC, features, users, groups, projects, 
                request.Workstations, request.ExcludedWorkstations, null, null, reserversUsers);
            _logger.DebugFormat("got {0} historic sessions ", totalSessions.Count);

            //add current usage if requested
            DateTime currentDateTime = DateTime.UtcNow;

            // Starts empty so the Count check in the Real branch still works when current usage is
            // not requested.
            IList<LicenseSession> currentSessions = new List<LicenseSession>();
            if (request.IncludeCurrentUsage)
            {
                currentSessions = repository.GetCurrentSessions(request.StartTimeUTC, request.EndTimeUTC, features, users, groups, projects, 
                    request.Workstations, request.ExcludedWorkstations, null, null, reserversUsers);
                _logger.DebugFormat("got {0} current sessions ", currentSessions.Count);

                // set endTime for current sessions
                currentSessions.ToList().ForEach(s =>
                {
                    // Open sessions carry DateTime.MinValue as their end and are closed at the
                    // earlier of now and the window end, e.g. window end 12:00 and now 10:30 gives
                    // 10:30, now 13:00 gives 12:00.
                    if (s.EndTimeUTC.Equals(DateTime.MinValue))
                    {
                        s.EndTimeUTC = currentDateTime > request.EndTimeUTC ? request.EndTimeUTC : currentDateTime;
                    }
                });

                // consume the current usage AFTER the historical one
                totalSessions = totalSessions.Concat(currentSessions).ToList();
            }

            //handle working hours
            WorkingHours weekDays = null;
            // Working hours are skipped for Real resolution unless the caller forces them;
            // weekDays stays null otherwise and is passed to UsageLevels as null.
            if (!(resolution == SeessionsAggregateResolution.Real) || considerWorkingHourForRealResolution)
            {
                if (request.IgnoreWeekends || request.ConsiderOnlyWorkingHours)
                {
                    // True only when weekends are ignored without restricting to working hours:
                    // IgnoreWeekends alone gives true, while ConsiderOnlyWorkingHours gives false
                    // whatever IgnoreWeekends is.
                    var considerWorkingHours = !request.ConsiderOnlyWorkingHours && request.IgnoreWeekends; //true is there is no working hours
                    var jaldeRenWeekDayRepository = new JALDERENWeekDayRepository(repository.CustomerName);
                    weekDays = WorkingHours.Create(jaldeRenWeekDayRepository.GetList(), considerWorkingHours);
                }
            }

            // With no sessions, one zero session over the whole window gives UsageLevels a flat
            // line, which also makes the next Count check always true.
            if (totalSessions.Count == 0)
            {
                totalSessions.Add(new LicenseSession
                {
                    StartTimeUTC = request.StartTimeUTC,
                    EndTimeUTC = request.EndTimeUTC,
                    NumOfLicenses = 0
                });
            }

            if (totalSessions.Count > 0)
            {
                //handle borders
                Parallel.ForEach(totalSessions, licSess =>
                {
                    // Clamps each session into the window, e.g. 08:00–14:00 in a 09:00–12:00
                    // window becomes 09:00–12:00.
                    licSess.StartTimeUTC = licSess.StartTimeUTC < request.StartTimeUTC ? request.StartTimeUTC : licSess.StartTimeUTC;
                    licSess.EndTimeUTC = licSess.EndTimeUTC > request.EndTimeUTC ? request.EndTimeUTC : licSess.EndTimeUTC;
                });

                #region handle sessions borders - start time stamp resolution
                // After clamping no start is earlier than the window start, so a later earliest
                // start means a leading gap, e.g. first start 10:15 with window 09:00 adds a zero
                // session 09:00–10:15.
                LicenseSession sFirst = totalSessions.OrderBy(s => s.StartTimeUTC).First();
                if (sFirst.StartTimeUTC > request.StartTimeUTC)
                {
                    totalSessions.Add(new LicenseSession
                    {
                        StartTimeUTC = request.StartTimeUTC,
                        NumOfLicenses = 0,
                        EndTimeUTC = sFirst.StartTimeUTC
                    });
                }

                // sLast is read again in the Real branch: its end equals the window end exactly
                // when no trailing zero session is added here.
                LicenseSession sLast = totalSessions.OrderByDescending(s => s.EndTimeUTC).First();
                if (sLast.EndTimeUTC < request.EndTimeUTC)
                {
                    totalSessions.Add(new LicenseSession
                    {
                        StartTimeUTC = sLast.EndTimeUTC,
                        NumOfLicenses = 0,
                        EndTimeUTC = request.EndTimeUTC
                    });
                }
                #endregion

                #region create sessions sum algorithm
                _logger.DebugFormat("Create algorithm sessions");
                //create algorithm sessions
                var usageLevels = new UsageLevels(totalSessions, weekDays, request.BaseInfo.UserLocalSettings.TimeZoneData, null, request.BaseInfo.UserLocalSettings.TimeFormat);

                //get results accordingly to resolution
                if (resolution == SeessionsAggregateResolution.Real)
                {
                    try
                    {
                        // The result's final entry is read below, so the list must not be empty
                        // for the clone step.
                        var dateUsages = usageLevels.GetDateQuants();

                        //currentSessions.Count > 0 - required only if there are some current sessions
                        if (request.IncludeCurrentUsage && currentSessions.Count > 0 || sLast.EndTimeUTC >= request.EndTimeUTC)
                        {
                            //2. handle last date $End time period and dateTo
                            var nowDateUTC = currentDateTime > request.EndTimeUTC ? request.EndTimeUTC : currentDateTime;
                            // Converts the capped current time to the user's zone and rebuilds
                            // both dates down to whole seconds, so the equality test below ignores
                            // milliseconds.
                            var nowDate = TimeZoneInfo.ConvertTimeFromUtc(nowDateUTC, request.BaseInfo.UserLocalSettings.TimeZoneData);
                            nowDate = new DateTime(nowDate.Year, nowDate.Month, nowDate.Day, nowDate.Hour, nowDate.Minute, nowDate.Second);
                            var lastDate = dateUsages.Last().Date;
                            lastDate = new DateTime(lastDate.Year, lastDate.Month, lastDate.Day, lastDate.Hour, lastDate.Minute, lastDate.Second);

                            //handle the clone of the current minutes - take the less quant(the $now quant should be always filled first)
                            if (lastDate == nowDate)
                            {
                                // Replaces the final quant with one at the same date carrying the
                                // previous entry's level, e.g. (10:29:59, 5), (10:30:00, 0) ends
                                // as (10:30:00, 5); with fewer than two entries the index fails
                                // and the catch below logs it.
                                dateUsages.RemoveAt(dateUsages.Count - 1);
                                dateUsages.Add(new DateTimeQuant(nowDate, dateUsages[dateUsages.Count - 1].Quant));
                            }
                        }
                        _logger.DebugFormat("Found {0} sessions after algorithm GetDateQuants processing ", dateUsages?.Count ?? 0);
                        // TryAdd keeps any value already stored under this key and does not
                        // overwrite it.
                        response.DateTimeQuantitiesSessionsDictionary.TryAdd(totalKey, dateUsages.AsListOfParis());
                    }
                    catch (Exception e)
                    {
                        // On failure the key gets no usage entry, but the totals section below
                        // still runs.
                        _logger.Error($"Failed to get Date Quantities for {usageOwner}", e);
                    }
                }
                else
                {
                    try
                    {
                        // Non-Real resolutions are summarized per period instead of per moment.
                        var sessions = usageLevels.GetAggregates(resolution);
                        _logger.DebugFormat("{0} sessions after algorithm GetAggregates processing ", sessions?.Count ?? 0);
                        if (sessions != null)
                            response.AggregateSessionsDictionary.TryAdd(totalKey, sessions);
                    }
                    catch (Exception e)
                    {
                        _logger.Error($"Failed to get AggregateSessions values for {usageOwner}", e);
                    }
                }
                #endregion
            }

            //count totals
            try
            {
                _logger.DebugFormat("Getting totals...");
                // The totals are computed separately from the usage data, so a failure here leaves
                // the usage entries already added in place.
                var licRepository = new LicenseRepository(repository.CustomerName);
                IList<LicenseQuantity> quantities = licRepository.GetLicenseQuantities( features, request.StartTimeUTC, request.EndTimeUTC);
                _logger.DebugFormat("Found {0} quantities for features", quantities.Count);

                // consume the total quantities
                List<LicenseSession> totalQuantities = new List<LicenseSession>();
                // Each licensed quantity interval becomes a session whose license count is that
                // quantity; an open-ended interval runs to the window end.
                foreach (LicenseQuantity quant in quantities)
                {
                    LicenseSession licSession =
                        new LicenseSession()
                        {
                            NumOfLicenses = quant.Quantity,
                            StartTimeUTC = quant.DateFromUTC,
                            EndTimeUTC = quant.DateToUTC ?? request.EndTimeUTC
                        };
                    totalQuantities.Add(licSession);
                }

                //handle borders
                Parallel.ForEach(totalQuantities, totalSess =>
                {
                    totalSess.StartTimeUTC = totalSess.StartTimeUTC < request.StartTimeUTC ? request.StartTimeUTC : totalSess.StartTimeUTC;
                    totalSess.EndTimeUTC = totalSess.EndTimeUTC > request.EndTimeUTC ? request.EndTimeUTC : totalSess.EndTimeUTC;
                });
                // After clamping, an interval that ended before the window start has start after
                // end and is dropped here, as are zero-length ones.
                totalQuantities = totalQuantities.Where(q => q.EndTimeUTC > q.StartTimeUTC).ToList();

                #region handle sessions borders - start time stamp resolution
                // First throws on an empty list and the catch swallows it; the empty case is
                // filled in by the zero-level step below.
                try
                {
                    var sFirst =
                        totalQuantities.OrderBy(s => s.StartTimeUTC).First();
                    if (sFirst.StartTimeUTC > request.StartTimeUTC)
                    {
                        totalQuantities.Add(new LicenseSession
                        {
                            StartTimeUTC = request.StartTimeUTC,
                            NumOfLicenses = 0,
                            EndTimeUTC = sFirst.StartTimeUTC
                        });
                    }
                }
                catch (Exception) { /*unhandled usage */ }
                #endregion

                #region handle sessions borders - finish time stamp resolution
                // Same as above for the trailing gap: an empty list throws in First and is
                // skipped.
                try
                {
                    var sLast =
                        totalQuantities.OrderByDescending(s => s.EndTimeUTC).First();
                    if (sLast == null || sLast.EndTimeUTC < request.EndTimeUTC)
                    {
                        totalQuantities.Add(new LicenseSession()
                        {
                            StartTimeUTC = sLast.EndTimeUTC,
                            NumOfLicenses = 0,
                            EndTimeUTC = request.EndTimeUTC
                        });
                    }
                }
                catch (Exception) { /*unhandled usage */ }
                #endregion

                #region handle totals in case of no used quantity in selected period - set zero level
                // With no quantities in the window, the totals line is zero for the whole period.
                if (totalQuantities.Count == 0)
                {
                    totalQuantities.Add(new LicenseSession()
                    {
                        StartTimeUTC = request.StartTimeUTC,
                        NumOfLicenses = 0,
                        EndTimeUTC = request.EndTimeUTC
                    });
                }
                #endregion

                #region create sessions sum algorithm
                _logger.DebugFormat("Create total algorithm sessions");
                //create ALGORITHM TEST sessions
                UsageLevels totalUsageLevels = new UsageLevels(totalQuantities, weekDays, request.BaseInfo.UserLocalSettings.TimeZoneData, null, 
                    request.BaseInfo.UserLocalSettings.TimeFormat);

                // Stays empty if GetAggregates returns null, giving an empty totals entry.
                SessionsDateTimeQuantList DateQuants = new SessionsDateTimeQuantList();

                //get results accordingly to resolution
                if (resolution == SeessionsAggregateResolution.Real)
                {
                    DateQuants = totalUsageLevels.GetDateQuants();

                    _logger.DebugFormat("Found {0} totals after algorithm GetDateQuants processing ", DateQuants?.Count ?? 0);

                    // handle last date and clone last minute
                    var lastDateClient = DateQuants.Last().Date;
                    // The quants are in the user's zone, so the last date is converted back to UTC
                    // to compare it with the window end.
                    var lastDateUTC = TimeZoneInfo.ConvertTimeToUtc(lastDateClient, request.BaseInfo.UserLocalSettings.TimeZoneData);

                    // A zero quant exactly at the window end is replaced by the previous level at
                    // that date, e.g. (11:59, 40), (12:00, 0) becomes (11:59, 40), (12:00, 40).
                    if (DateQuants != null && DateQuants.Count > 0 && lastDateUTC == request.EndTimeUTC)
                    {
                        // apply only if the last quant is zero
                        if (DateQuants.Last().Quant == 0)
                        {
                            DateQuants.RemoveAt(DateQuants.Count - 1);
                            DateQuants.Add(new DateTimeQuant(lastDateClient, DateQuants.Last().Quant));
                        }
                    }
                }
                else
                {
                    // Each aggregate period is reduced to its Max, so the totals chart shows the
                    // peak licensed quantity per period.
                    List<SessionsAggregate> DateAggregates = totalUsageLevels.GetAggregates(resolution);
                    _logger.DebugFormat("Found {0} totals after algorithm GetAggregates processing ", DateAggregates?.Count ?? 0);
                    if (DateAggregates != null)
                        DateQuants.AddRange(DateAggregates.Select(agg => new DateTimeQuant(agg.PeriodUTC, agg.Max)).ToList());
                }

                // DateUTC and Date both come from the same quant date; Date also carries the
                // user's time format.
                var dateLevels = DateQuants.Select(x => new DateLevel()
                {
                    DateUTC = x.Date,
                    Date = new SlimDateTime(x.Date, request.BaseInfo.UserLocalSettings.TimeFormat),
                    Level = x.Quant
                }).ToList();
                response.Totals.TryAdd(totalKey, dateLevels);
                #endregion

            }
            catch (Exception e)
            {
                _logger.Error($"Failed to get Totals for {usageOwner}", e);
            }
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure, which sets response.Error;
        /// the method returns true only when every check passes.
        /// </summary>
        private static bool ValidateRequestParameters(LicenseUsageReportRequest request, bool isLiveMonitoringVersion, ref LicenseUsageReportResponse response)
        {
            bool isValidationPassed = false;
            string errorMsg;

            // In the live monitoring version the report is refused before any request field is
            // read.
            if (isLiveMonitoringVersion)
            {
                errorMsg = $"This feature is available only at the full version of BravaTia";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else if (request.BaseInfo == null)
            {
                errorMsg = "No BaseInfo information for License Usage Report";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else if (request.BaseInfo.UserLocalSettings == null)
            {
                errorMsg = "No User Locale information for License Usage Report";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else if (request.BaseInfo.UserLocalSettings.TimezoneStandardName == null || request.BaseInfo.UserLocalSettings.TimezoneStandardName.Trim() == "")
            {
                errorMsg = "No User Timezone information for License Usage Report";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, "Please enter time zone").Error;
            }
            else if (request.BaseInfo.UserLocalSettings.TimeZoneData == null)
            {
                errorMsg = $"Unknown time zone: {request.BaseInfo.UserLocalSettings.TimezoneStandardName}";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else if (request.Features == null || request.Features.Count == 0)
            {
                errorMsg = "Please add at least one server/vendor/feature";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else if (request.StartTimeUTC < new DateTime(1970, 1, 1))
            {
                errorMsg = "No Start Time information for License Usage Report";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, "Please enter start time").Error;
            }
            else if (request.StartTimeUTC > DateTime.UtcNow)
            {
                errorMsg = $"Start Time can not be in future time";
                _logger.Error(errorMsg);
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.RequestBusinessLogicError, errorMsg).Error;
            }
            else
            {
                isValidationPassed = true;
            }
            return isValidationPassed;

        }
        #endregion

        #region NNU

        /// <summary>
        /// The customer's cache comes from CustomerMapper by the analyzer's customer name; any
        /// exception, including a failed lookup, is returned as a GeneralServerError with the
        /// details only in the log.
        /// </summary>
        internal static GetNNUVendorsResponse GetNNUVendors(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            GetNNUVendorsResponse response = new GetNNUVendorsResponse();
            try
            {
                FeaturesStatisticsCache featuresStatisticsCache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                response.Vendors = featuresStatisticsCache.GetNNUVendors(deniedServers);
            }
            catch (Exception exc)
            {
                string errMsg = "Failed to run GetNNUVendors";
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralServerError, errMsg).Error;
                _logger.Error(errMsg, exc);
            }
            return response;
        }

        internal static GetNNULicenseServersResponse GetNNULicenseServers(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            GetNNULicenseServersResponse response = new GetNNULicenseServersResponse();
            try
            {
                // Vendors from the request limit which license servers are returned, along with
                // the denied server ids.
                GetNNULicenseServersRequest request = analyzer.GetRequest<GetNNULicenseServersRequest>();
                FeaturesStatisticsCache featuresStatisticsCache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                // Each cached server is reduced to a SlimLicenseServer holding its id, name and
                // enabled flag.
                response.LicenseServers = featuresStatisticsCache.GetNNULicenseServers(request.Vendors, true, deniedServers).Select(s => new SlimLicenseServer()
                {
                    ID = s.LicenseServerId,
                    Name = s.Server,
                    IsEnabled = s.LicenseServerEnabled.IsTrue()
                }).ToList();
            }
            catch (Exception exc)
            {
                string errMsg = "Failed to run GetNNULicenseServers";
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralServerError, errMsg).Error;
                _logger.Error(errMsg, exc);
            }
            return response;
        }

        internal static GetNNUAssetInfoListResponse GetNNUAssetInfoList(SoapAnalyzer analyzer, IList<int> deniedServers)
        {
            GetNNUAssetInfoListResponse response = new GetNNUAssetInfoListResponse();
            try
            {
                GetNNUAssetInfoListRequest request = analyzer.GetRequest<GetNNUAssetInfoListRequest>();
                FeaturesStatisticsCache featuresStatisticsCache = CustomerMapper.Map[analyzer.CustomerName].CustomerFeaturesStatisticsCache;
                // The asset list is narrowed by the requested vendors and license servers as well
                // as by the denied servers.
                response.AssetInfoList = featuresStatisticsCache.GetNNUAssetInfoList(request.Vendors, request.LicenseServers, deniedServers);
            }
            catch (Exception exc)
            {
                string errMsg = "Failed to run GetNNUAssetInfoList";
                response.Error = SoapBuilder.BuildErrorMessage(MessageErrorCodes.GeneralServerError, errMsg).Error;
                _logger.Error(errMsg, exc);
            }
            return response;
        }
        
        #endregion

    }
}
