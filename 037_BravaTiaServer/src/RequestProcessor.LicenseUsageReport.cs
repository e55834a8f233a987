/*
 * Builds the license usage report for a SOAP request and returns it as a response object. It turns
 * the request's user, group and project IDs into filter lists, then picks between point-by-point
 * and aggregate resolution. It fills the response through GetLicenseUsage, called once or once per
 * feature or group in parallel, with every call sharing the same response object. Exports replace
 * the data with a CSV download link. Date-time points are then converted to SlimDateTime, and
 * usage is clamped to license totals only when a machine environment variable is "1".
 */
using log4net;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic.Export;
using BravaTia.Server.VO;
using BravaTia.Server.Services;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic.Export.Csv.Mapping;
using BravaTia.Server.Logic.Export.VO;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using User = BravaTia.Server.DAL.Domain.User;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns the response in every case: any exception thrown in the body is caught, logged
        /// and put into response.Error instead of propagating.
        /// </summary>
        internal static LicenseUsageReportResponse ProcessGetLicenseUsageRequest(SoapAnalyzer a, bool isLiveMonitoringVersion)
        {
            var response = new LicenseUsageReportResponse();
            try
            {
                var request = a.GetLicenseUsageRequest();

                // When validation returns false, nothing below runs and the response is returned
                // as it stands; the response is passed by ref so the validator can replace or fill
                // it.
                if (ValidateRequestParameters(request, isLiveMonitoringVersion, ref response))
                {
                    #region request parameters

                    var users = new List<User>();
                    if (request.UserIDs != null && request.UserIDs.Count > 0)
                    {
                        // Users are passed on as stub objects that carry only their ID.
                        users.AddRange(request.UserIDs.Select(uID => new User { ID = uID }).ToList());
                    }

                    var groups = new List<Group>();
                    if (request.GroupIDs != null && request.GroupIDs.Count > 0)
                    {
                        // Only when each group gets its own chart are the full group records
                        // loaded from the repository; otherwise groups are ID-only stubs like
                        // users and projects.
                        if (request.SeparateChartsForGroups)
                        {
                            var gRepo = new GroupRepository(a.CustomerName);
                            groups.AddRange(gRepo.GetByIDs(request.GroupIDs, false, null));
                        }
                        else
                        {
                            groups.AddRange(request.GroupIDs.Select(gID => new Group { ID = gID }).ToList());
                        }
                    }

                    var projects = new List<Project>();
                    if (request.ProjectIDs != null && request.ProjectIDs.Count > 0)
                    {
                        projects.AddRange(request.ProjectIDs.Select(pID => new Project { ID = pID }).ToList());
                    }

                    // This repository is keyed by the request's CustomerId, while the group
                    // repository above uses the analyzer's CustomerName.
                    var repository = new LicenseInUseRepository(request.BaseInfo.CustomerId);
                    // Parsing ignores case; a string that matches no enum member throws
                    // ArgumentException, which ends up in response.Error through the outer catch.
                    var resolution = (SeessionsAggregateResolution)Enum.Parse(typeof(SeessionsAggregateResolution), request.Resolution, true);
                    // Caps the end time at the current UTC time, so a request ending in the future
                    // stops at now. The request object itself is changed, and every later
                    // GetLicenseUsage call sees the capped value.
                    request.EndTimeUTC = request.EndTimeUTC < DateTime.UtcNow ? request.EndTimeUTC : DateTime.UtcNow;

                    // Real resolution yields lists of (DateTime, level) change points; every other
                    // resolution yields SessionsAggregate lists. Only the dictionary for the
                    // chosen type is created here. They are concurrent because the parallel
                    // branches below write into them at the same time.
                    if (resolution == SeessionsAggregateResolution.Real)
                    {
                        response.UsageReportType = Services.DataContracts.LicenseUsageReportType.DateQuantities;
                        response.DateTimeQuantitiesSessionsDictionary = new ConcurrentDictionary<FeatureUserGroup, List<KeyValuePair<DateTime, int>>>();
                    }
                    else
                    {
                        response.UsageReportType = Services.DataContracts.LicenseUsageReportType.Aggregate;
                        response.AggregateSessionsDictionary = new ConcurrentDictionary<FeatureUserGroup, List<SessionsAggregate>>();
                    }

                    #endregion

                    #region separate charts case

                    // One call per feature runs in parallel, each with a single-feature list. All
                    // calls share response, users, groups, projects and repository.
                    if (request.SeparateCharts)
                    {
                        Parallel.ForEach(request.Features, (feature) =>
                        {
                            var featureToAggregate = new List<FeatureVendorServer> { feature };
                            GetLicenseUsage(response, request, users, groups, projects, repository, resolution, featureToAggregate, false);
                        });
                    }

                    #endregion

                    else if (request.SeparateChartsForGroups)
                    {
                        // One call per loaded group runs in parallel, each covering all requested
                        // features for that group alone.
                        Parallel.ForEach(groups, (group) =>
                        {
                            var groupToAggregate = new List<Group> { group };
                            GetLicenseUsage(response, request, users, groupToAggregate, projects, repository, resolution, request.Features, false);
                        });
                    }

                    else
                    {
                        // A single call covers all features together. Afterwards only the first
                        // entry of each dictionary is relabelled "All Selected Features" and its
                        // version, server, vendor and key fields are blanked.
                        GetLicenseUsage(response, request, users, groups, projects, repository, resolution, request.Features, false);

                        // First() throws InvalidOperationException when GetLicenseUsage added no
                        // entry. The outer catch turns that into response.Error. The key object is
                        // changed in place, not replaced.
                        if (resolution == SeessionsAggregateResolution.Real)
                        {
                            //one dictionary to add (not for each feature),
                            //change UserGroup parameter to display "All Selected Features" instead of a feature name. 
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.Version = " ";
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.Server = " ";
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.Vendor = " ";
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.LicenseType = null;
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.AdditionalKey = " ";
                            response.DateTimeQuantitiesSessionsDictionary.First().Key.FeatureVendorServer.Feature = "All Selected Features";

                        }
                        else
                        {
                            //one dictionary to add (not for each feature),
                            //change UserGroup parameter to display "All Selected Features" instead of a feature name. 
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.Version = " ";
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.Server = " ";
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.Vendor = " ";
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.LicenseType = null;
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.AdditionalKey = " ";
                            response.AggregateSessionsDictionary.First().Key.FeatureVendorServer.Feature = "All Selected Features";
                        }

                        // Totals gets the same relabelling on its first key, and it too throws if
                        // Totals is empty.
                        response.Totals.First().Key.FeatureVendorServer.Version = " ";
                        response.Totals.First().Key.FeatureVendorServer.Server = " ";
                        response.Totals.First().Key.FeatureVendorServer.Vendor = " ";
                        response.Totals.First().Key.FeatureVendorServer.Feature = "All Selected Features";
                        response.Totals.First().Key.FeatureVendorServer.LicenseType = null;
                        response.Totals.First().Key.FeatureVendorServer.AdditionalKey = " ";

                    }

                    // The export flag is read from the analyzer's request BaseInfo, not from the
                    // typed request.
                    if (a.Request.BaseInfo.IsExport)
                    {
                        response.ExportContentType = ExportContentType.Link;
                        // The CSV groups rows by group when groups were charted separately, and by
                        // feature otherwise.
                        FilterGroupingItem grouping = request.SeparateChartsForGroups ? FilterGroupingItem.Groups : FilterGroupingItem.Features;
                        if (response.UsageReportType == Services.DataContracts.LicenseUsageReportType.DateQuantities)
                        {
                            // Change points are exported while they still hold DateTime keys. Both
                            // point dictionaries are then nulled, so the SlimDateTime conversion
                            // below is skipped and the response carries only the link.
                            LicenseUsageChangePointsMap map = new LicenseUsageChangePointsMap(grouping);
                            string path = ExportManager.Instance().ExportCsv<LicenseUsageChangePointsExport>(response,
                                map, "LicenseUsageChangePoints", a.ReqHeader, a.CustomerName);
                            string url = ExportManager.Instance().CreateDownloadLink(path, a.CustomerName);
                            response.DateTimeQuantitiesSessionsDictionary = null;
                            response.DateQuantitiesSessionsDictionary = null;
                            response.ExportString = url;
                        }
                        else if (response.UsageReportType == Services.DataContracts.LicenseUsageReportType.Aggregate)
                        {
                            // Aggregate data is exported the same way, and its dictionary is
                            // cleared once the link is made.
                            LicenseUsageAggregateMap map = new LicenseUsageAggregateMap(grouping);
                            string path = ExportManager.Instance().ExportCsv<LicenseUsageAggregateExport>(response,
                                map, "LicenseUsageAggregate", a.ReqHeader, a.CustomerName);
                            string url = ExportManager.Instance().CreateDownloadLink(path, a.CustomerName);
                            response.AggregateSessionsDictionary = null;
                            response.ExportString = url;
                        }
                        // Totals are dropped for both export types.
                        response.Totals = null;
                    }

                    // Copies each series into a new dictionary under the same key objects, with
                    // each DateTime turned into a SlimDateTime in the user's time format. For
                    // example, a point (t, 3) becomes (SlimDateTime(t, format), 3). A null or
                    // empty list still gets an entry holding an empty list.
                    if (response.DateTimeQuantitiesSessionsDictionary != null && response.DateTimeQuantitiesSessionsDictionary.Count > 0)
                    {
                        response.DateQuantitiesSessionsDictionary = new ConcurrentDictionary<BravaTia.Server.VO.FeatureUserGroup, List<KeyValuePair<BravaTia.Shared.VO.SlimDateTime, int>>>();
                        foreach (var featureUserGroupKey in response.DateTimeQuantitiesSessionsDictionary.Keys)
                        {
                            var changePointList = response.DateTimeQuantitiesSessionsDictionary[featureUserGroupKey];
                            List<KeyValuePair<SlimDateTime, int>> resultList = new List<KeyValuePair<SlimDateTime, int>>();
                            if (changePointList != null && changePointList.Count > 0)
                            {
                                foreach (KeyValuePair<DateTime, int> changePoint in changePointList)
                                {
                                    resultList.Add(new KeyValuePair<SlimDateTime, int>(new SlimDateTime(changePoint.Key, request.BaseInfo.UserLocalSettings.TimeFormat), changePoint.Value));
                                }
                            }
                            response.DateQuantitiesSessionsDictionary.TryAdd(featureUserGroupKey, resultList);
                        }
                    }

                    // Clamping is attempted only when no error has been recorded so far.
                    if (response.Error == null)
                    {
                        FixUsageIfRequested(response);
                    }
                }

            }
            catch (Exception usageEx)
            {
                response.Error = new Error()
                {
                    Message = usageEx.Message
                };
                _logger.Error("Failed to process LicenseUsageReport request ", usageEx);
            }
            return response;
        }

        /// <summary>
        /// use for dev purposes, to test that all totals are responsed on the response object. 
        /// </summary>
        /// <param name="request"></param>
        /// <param name="response"></param>
        /// <returns></returns>
        private static bool ValidateResponse(LicenseUsageReportRequest request, LicenseUsageReportResponse response)
        {
            bool r = true;
            var actual = 0;
            // actual counts the points across every series of the dictionary that matches the
            // report type, with a null dictionary counting as zero. expected adds the points
            // across all Totals lists on top of that.
            if (response.UsageReportType == Services.DataContracts.LicenseUsageReportType.Aggregate)
            {
                actual = response.AggregateSessionsDictionary?.Values.Sum(v => v.Count) ?? 0;
            }
            else
            {
                actual = response.DateTimeQuantitiesSessionsDictionary?.Values.Sum(v => v.Count) ?? 0;
            }
            var expected = actual + (response.Totals?.Values.Sum(v => v.Count) ?? 0);

            return r;
        }

        /// <summary>
        /// Reads a machine-level environment variable and clamps usage only when its value is
        /// exactly "1". A missing variable or any other value is logged and leaves the response
        /// unchanged. Every exception, including those thrown while clamping, is logged and
        /// swallowed, so the report is still returned.
        /// </summary>
        private static void FixUsageIfRequested(LicenseUsageReportResponse response)
        {
            try
            {
                // The Machine target reads the machine-wide variable, not the current process's
                // environment, so a change there shows up without restarting the process.
                var val = Environment.GetEnvironmentVariable(_FIX_USAGE_ABOVE_TOTAL_VAR_NAME, EnvironmentVariableTarget.Machine);
                _logger.InfoFormat("{0} EnvVar value : {1}", _FIX_USAGE_ABOVE_TOTAL_VAR_NAME, val ?? "NULL");
                if (val != null)
                {
                    _logger.InfoFormat("{0} EnvVar exists. value:{1}", _FIX_USAGE_ABOVE_TOTAL_VAR_NAME, val);
                    if (val.Equals("1"))
                    {
                        _logger.Debug("start fixing usage.");
                        FixUsageAboveTotals(response);
                    }
                    else
                    {
                        _logger.Debug("Do NOT fix usage");
                    }
                }
                else
                {

                    _logger.Info($"EnvVar is NULL, not fixing usage.");
                }
            }
            catch (ArgumentNullException ex)
            {
                _logger.InfoFormat("{0} EnvVar does not exist. not fixing usage. ex:{1}", _FIX_USAGE_ABOVE_TOTAL_VAR_NAME, ex.Message);
            }
            catch (System.Security.SecurityException ex)
            {
                _logger.Error($"User does not have permission to read EnvVar {_FIX_USAGE_ABOVE_TOTAL_VAR_NAME}.", ex);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to fix usage.", ex);
            }
        }

        /// <summary>
        /// Clamps every usage figure so it never exceeds the license total that was in force at
        /// that point's time. Aggregate and change-point reports are handled separately, and the
        /// work runs in parallel per series and per point.
        /// </summary>
        private static void FixUsageAboveTotals(LicenseUsageReportResponse response)
        {
            //aggregate
            if (response.UsageReportType == Services.DataContracts.LicenseUsageReportType.Aggregate)
            {
                //go over features
                Parallel.ForEach(response.AggregateSessionsDictionary, featureUsage =>
                {
                    if (featureUsage.Value != null)
                    {
                        //go over sessions per feature
                        Parallel.ForEach(featureUsage.Value, sessAggregate =>
                        {
                            #region time checking

                            var key = featureUsage.Key;

                            // The total is the level of the last Totals entry, in list order,
                            // whose date is at or before the period. For example, with totals of
                            // 10 from T0 and 15 from T5, a period at T7 gets 15. A key missing
                            // from Totals, or no entry dated early enough, throws, and the
                            // caller's catch logs that.
                            var total = response.Totals[key].Last(dl => dl.Date.DateTime <= sessAggregate.Period.DateTime).Level;

                            var max = sessAggregate.Max;
                            var avg = sessAggregate.Avg;
                            var min = sessAggregate.Min;

                            // Max, Avg and Min are clamped independently and changed in place on
                            // the shared SessionsAggregate objects. For example, with a total of
                            // 15, Max 18 becomes 15 while Avg 12 is left alone.
                            if (max > total)
                            {
                                _logger.InfoFormat("max > total. {0} > {1}. fix max to {1}", max, total);
                                sessAggregate.Max = total;
                            }
                            if (avg > total)
                            {
                                _logger.InfoFormat("avg > total. {0} > {1}. fix avg to {1}", avg, total);
                                sessAggregate.Avg = total;
                            }
                            if (min > total)
                            {
                                _logger.InfoFormat("min > total. {0} > {1}. fix min to {1}", min, total);
                                sessAggregate.Min = total;
                            }

                            #endregion
                        });
                    }
                });
            }
            //real
            else if (response.UsageReportType == Services.DataContracts.LicenseUsageReportType.DateQuantities)
            {
                //go over features
                Parallel.ForEach(response.DateQuantitiesSessionsDictionary, featureUsage =>
                {
                    if (featureUsage.Value != null)
                    {
                        // The inner loop adds from many threads, so results go into a
                        // ConcurrentBag; the bag loses order, which is why the points are
                        // re-sorted below.
                        var fixedList = new ConcurrentBag<KeyValuePair<SlimDateTime, int>>();

                        Parallel.ForEach(featureUsage.Value, sessAggregate =>
                        {
                            #region time checking
                            var key = featureUsage.Key;
                            // The total for each change point is looked up exactly as for
                            // aggregates, keyed by the point's DateTime.
                            var total = response.Totals[key].Last(dl => dl.Date.DateTime <= sessAggregate.Key.DateTime).Level;
                            var level = sessAggregate.Value;

                            if (level > total)
                            {
                                _logger.InfoFormat("feature:{2} at:{3} level:{0} > total:{1}.", level, total, key, sessAggregate.Key);
                                // KeyValuePair cannot be changed, so a clamped point is rebuilt
                                // with the same time and the total as its level.
                                var newSessAggregate = new KeyValuePair<SlimDateTime, int>(sessAggregate.Key, total);
                                fixedList.Add(newSessAggregate);
                            }
                            else
                            {
                                fixedList.Add(sessAggregate);
                            }
                            #endregion

                        });

                        // After the inner loop finishes, the list held in the dictionary is
                        // refilled in place, sorted by time in ascending order. Every point
                        // appears once, either as it was or clamped.
                        response.DateQuantitiesSessionsDictionary[featureUsage.Key].Clear();
                        response.DateQuantitiesSessionsDictionary[featureUsage.Key].AddRange(fixedList.OrderBy(fu => fu.Key.DateTime).ToList());
                    }

                });
            }
        }
    }
}
