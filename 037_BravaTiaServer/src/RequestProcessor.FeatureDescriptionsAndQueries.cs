/*
 * Request handlers on the static RequestProcessor read a parsed request from an analyzer, act on
 * repositories built from the customer name in that request, and return a reply made by XMLBuilder
 * or ResponseBuilder. They cover feature descriptions and packages, saved queries, denial charts,
 * application shutdown requests, workstation removal, console alerts and user listings. Some
 * replies go through Transform with a message type before they are returned, and others are
 * returned as built. The paged listings share one pattern: a CSV request sets StartRecord and
 * NumOfRecord to -1 and skips the total count.
 */
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.Server.DAL;
using BravaTia.Server.DAL.ACL.Domain;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Server.VO.ResponseObjects;
using BravaTia.Shared;
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Diagnostics;
using BravaTia.Shared.XML;
using Action = System.Action;

namespace BravaTia.Server
{
    public static partial class RequestProcessor
    {
        /// <summary>
        /// Returns one page of feature descriptions, transformed as FEATURE_MESSAGE. For CSV output
        /// both paging bounds become -1 before the repository query. The total stays 0, so no count
        /// query runs. Otherwise the total is fetched with the same paging data as the page itself.
        /// isCsv is also handed to BuildFeatureMessage.
        /// </summary>
        public static string ProcessGetFeatureDescriptionList(XmlAnalyzer analyzer)
        {
            PagingData pagingData = analyzer.Paging;
            bool isCsv = analyzer.ReqHeader.XslFormat == CsvFormat;

            if (isCsv)
            {
                pagingData.StartRecord = -1;
                pagingData.NumOfRecord = -1;
            }

            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);
            IList<FeatureDescription> featuresFull = featureDescriptionRepository.GetFeaturesDescriptionPerPage(pagingData);

            long count = 0;
            if (!isCsv)
            {
                count = featureDescriptionRepository.GetTotalFeatureDescriptions(pagingData);
            }

            var response = XMLBuilder.BuildFeatureMessage(featuresFull, count, isCsv);
            return Transform(response, MessageTypes.FEATURE_MESSAGE, analyzer, null);
        }

        /// <summary>
        /// Stores the feature description parsed from the request and replies with it. The reply is
        /// built after Add returns, so it reflects the object as it stands after saving. When the
        /// analyzer yields null, nothing is stored and the reply is an "ERROR" message. Both
        /// outcomes are transformed as ADD_FEATURE_MESSAGE.
        /// </summary>
        public static string ProcessAddFeatureDescription(XmlAnalyzer analyzer)
        {
            string res = "";

            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);

            FeatureDescription newFeature = analyzer.AddFeatureDescription();
            if (newFeature != null)
            {
                featureDescriptionRepository.Add(newFeature);
                res = XMLBuilder.BuildAddFeatureMessage(newFeature);
            }
            else
            {
                res = XMLBuilder.BuildErrorMessage("ERROR");
            }

            res = Transform(res, MessageTypes.ADD_FEATURE_MESSAGE, analyzer, null);
            return res;
        }

        /// <summary>
        /// Deletes a feature description by the id string taken from the request. The reply is
        /// returned without Transform. It stays an empty string when the id does not parse as
        /// Int32, because TryParse does not throw. It also stays empty when an exception from the
        /// lookup or removal is caught and logged.
        /// </summary>
        public static string ProcessDeleteFeatureDescription(XmlAnalyzer analyzer)
        {
            string res = "";

            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);

            string idStr = analyzer.RemoveFeatureDescription();

            try
            {
                int id;
                if (Int32.TryParse(idStr, out id))
                {
                    FeatureDescription featureDescription = featureDescriptionRepository.GetByID(id);
                    if (featureDescription != null)
                    {
                        // The && short-circuits, so PackageHasChildren is queried only for
                        // packages. A record whose IsPackage is not '1' is removed directly. A
                        // package with no children is removed as well. Only a package that still
                        // has children is refused with an error.
                        if (featureDescription.IsPackage == '1' && featureDescriptionRepository.PackageHasChildren(id))
                        {
                            featureDescriptionRepository.PackageHasChildren(id);
                            res = XMLBuilder.BuildErrorMessage("Failed to remove feature. Feature is a package with components");
                        }
                        else
                        {
                            featureDescriptionRepository.Remove(featureDescription);
                            res = XMLBuilder.BuildSuccessMessage();
                        }
                    }
                    else
                    {
                        res = XMLBuilder.BuildErrorMessage("Feature description not found");
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error deleting feature description", e);
            }

            return res;
        }


        /// <summary>
        /// Partially updates a stored feature description. The reply starts as an "Error" message
        /// and becomes success only after the record is found and Update has run. The incoming ID
        /// is mapped through analyzer.GetFeatureDescriptionID before the lookup. Each field is
        /// copied only when it was sent: a null string leaves that field unchanged.
        /// </summary>
        public static string ProcessUpdateFeatureDescription(XmlAnalyzer analyzer)
        {
            string res = "";

            res = XMLBuilder.BuildErrorMessage("Error");

            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);

            FeatureDescription featureDescUpdate = analyzer.UpdateFeatureDescription();
            if (featureDescUpdate.ID != null)
            {
                int netLmFeatureDescID = analyzer.GetFeatureDescriptionID(featureDescUpdate.ID.ToString());
                FeatureDescription featureDesc = featureDescriptionRepository.GetByID(netLmFeatureDescID);

                if (featureDesc != null)
                {
                    if (featureDescUpdate.Feature != null)
                    {
                        featureDesc.Feature = featureDescUpdate.Feature;
                    }

                    if (featureDescUpdate.Description != null)
                    {
                        featureDesc.Description = featureDescUpdate.Description;
                    }

                    // A space in IsPackage means the flag was not sent. Any other character, such
                    // as '1', overwrites the stored flag.
                    if ( featureDescUpdate.IsPackage != ' ' )
                    {
                        featureDesc.IsPackage = featureDescUpdate.IsPackage;
                    }

                    if (featureDescUpdate.Vendor != null)
                    {
                        featureDesc.Vendor = featureDescUpdate.Vendor;
                    }

                    featureDescriptionRepository.Update(featureDesc);
                    res = XMLBuilder.BuildSuccessMessage();

                }
            }

            return res;
        }

        /// <summary>
        /// Reads every package from the repository and transforms the built list as
        /// GET_PACKAGES_LIST.
        /// </summary>
        public static string ProcessGetPackagesList(XmlAnalyzer analyzer)
        {
            var featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);
            string response = XMLBuilder.BuildGetPackagesListMessage(featureDescriptionRepository.GetPackagesList());
            return Transform(response, MessageTypes.GET_PACKAGES_LIST, analyzer, null);
        }

        /// <summary>
        /// Returns the features of one package, transformed as GET_FEATURES_PER_PACKAGES. A package
        /// id that is not numeric yields an empty string and writes no log entry, because TryParse
        /// returns false instead of throwing. The catch logs any exception from the repository,
        /// builder or Transform and also leaves the reply empty.
        /// </summary>
        public static string ProcessGetFeaturesPerPackage(XmlAnalyzer analyzer)
        {
            string response = "";

            string packageId = analyzer.GetPackageID();
            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);

            try
            {
                int id;
                if (Int32.TryParse(packageId, out id))
                {
                    response = XMLBuilder.BuildGetFeaturesPerPackageMessage(featureDescriptionRepository.GetFeaturesPerPackage(id));
                    response = Transform(response, MessageTypes.GET_FEATURES_PER_PACKAGES, analyzer, null);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Cannot convert string " + packageId + " to int", e);
            }

            return response;
        }

        /// <summary>
        /// Replaces the feature list of a package. The reply starts as success and becomes an error
        /// unless four checks pass: the id is not -1, the package exists, and the list is neither
        /// null nor empty. Example: package 7 is found with list [3,5], so
        /// UpdateFeaturesPerPackage(7, package, [3,5]) runs. An empty list for the same package
        /// gives the error. The reply is not transformed.
        /// </summary>
        public static string ProcessUpdateFeaturesPerPackage(XmlAnalyzer analyzer)
        {
            var res = XMLBuilder.BuildSuccessMessage();

            FeatureDescriptionRepository featureDescriptionRepository = new FeatureDescriptionRepository(analyzer.CustomerName);

            int packageId = analyzer.GetPackageIdForUpdateFeaturesPerPackage();
            List<int> featuresList = analyzer.GetPackageListToUpdate();

            FeatureDescription featureDescription = null;
            // -1 is the analyzer's marker for a missing id, so the database lookup is skipped in
            // that case.
            if (packageId != -1)
            {
                featureDescription = featureDescriptionRepository.GetByID(packageId);
            }

            if (packageId != -1 && featureDescription != null && featuresList != null && featuresList.Count > 0)
            {
                featureDescriptionRepository.UpdateFeaturesPerPackage(packageId, featureDescription, featuresList);
            }
            else
            {
                res = XMLBuilder.BuildErrorMessage("Cannot update package list features");
            }

            return res;
        }

        /// <summary>
        /// Looks up a saved query by id. GetQueryID returning -1 is reported as a query format
        /// error. Whatever GetByID returns is passed straight to the builder.
        /// </summary>
        public static string ProcessGetQueryData(XmlAnalyzer analyzer)
        {
            string response = "";

            int queryId = analyzer.GetQueryID();
            if (queryId != -1)
            {
                QueryRepository queryRepository = new QueryRepository(analyzer.CustomerName);
                response = XMLBuilder.BuildGetQueryDataMessage(queryRepository.GetByID(queryId));
            }
            else
            {
                response = XMLBuilder.BuildErrorMessage("Error in query format");
            }

            return response;
        }

        /// <summary>
        /// Deletes a saved query. Two failures are reported differently: an id of -1 gives "Failed
        /// to delete query", while a valid id with no stored query gives "Query does not exist".
        /// </summary>
        public static string ProcessDeleteQuery(XmlAnalyzer analyzer)
        {
            string response = "";

            int queryId = analyzer.GetQueryID();
            if (queryId != -1)
            {
                QueryRepository queryRepository = new QueryRepository(analyzer.CustomerName);
                var UserSaveQuery = queryRepository.GetByID(queryId);
                if (UserSaveQuery != null)
                {
                    queryRepository.Remove(UserSaveQuery);
                    response = XMLBuilder.BuildSuccessMessage();
                }
                else
                {
                    response = XMLBuilder.BuildErrorMessage("Query does not exist");
                }

            }
            else
            {
                response = XMLBuilder.BuildErrorMessage("Failed to delete query");
            }

            return response;
        }

        /// <summary>
        /// Saves a query that is identified by its QueryName and TabName pair. If a stored query
        /// already has that pair, its ID is copied onto the incoming object before AddOrUpdate. The
        /// save therefore targets the stored record's ID instead of adding a second row with the
        /// same name and tab.
        /// </summary>
        public static string ProcessAddQuery(XmlAnalyzer analyzer)
        {
            string response = "";

            UserSaveQuery UserSaveQuery = analyzer.AddQuery();
            if (UserSaveQuery != null)
            {
                QueryRepository queryRepository = new QueryRepository(analyzer.CustomerName);
                UserSaveQuery existingQuery = queryRepository.GetQueryByQueryNameAndTabName(UserSaveQuery.QueryName, UserSaveQuery.TabName);
                if(existingQuery!=null)
                {
                    UserSaveQuery.ID = existingQuery.ID;
                }

                queryRepository.AddOrUpdate(UserSaveQuery);
                response = XMLBuilder.BuildQueryAddedMessage(UserSaveQuery);
            }
            else
            {
                response = XMLBuilder.BuildErrorMessage("Failed to add query");
            }

            return response;
        }

        /// <summary>
        /// Returns the saved query names for one tab and leaves out every query whose XmlQueryData
        /// names a license server in deniedServers. Server names are read by string search between
        /// &lt;SERVER&gt; and &lt;/SERVER&gt; pairs, and each name is looked up by server
        /// description. The whole scan shares one stopwatch with a one-minute budget. Once the
        /// budget is spent, the while condition fails at once, so the remaining queries are kept
        /// unfiltered.
        /// </summary>
        public static string GetQueryNames(XmlAnalyzer analyzer, List<int> deniedServers)
        {
            string tabNameColumn = analyzer.GetQueriesNameByTab();
            QueryRepository queryRepository = new QueryRepository(analyzer.CustomerName);
            IList<UserSaveQuery> queries = queryRepository.QueryNames(tabNameColumn.Trim());
            // Removals go to this copy, so the foreach over the original list is not disturbed
            // while it enumerates.
            List<UserSaveQuery> filteredQueries = new List<UserSaveQuery>(queries);

            //not sent the query if it is linked to deny database and the user doesn't has the permission
            if (deniedServers != null && deniedServers.Count > 0 && queries != null && queries.Count > 0)
            {
                // The repository and stopwatch are created only when there are denied servers and
                // stored queries. Otherwise every name is returned.
                var licenseServerRepository = new LicenseServerRepository(analyzer.CustomerName, null);
                TimeSpan queryLimitTimeout = TimeSpan.FromMinutes(1);
                Stopwatch queryLimitStopwatch = Stopwatch.StartNew();

                foreach (UserSaveQuery query in queries)
                {
                    // reset values
                    int startServerIndex = 0;
                    // An endServerIndex of 0 marks the first pass, which searches from the start
                    // of the data. Example: with "<SERVER>A</SERVER><SERVER>B</SERVER>", the first
                    // pass reads A between 8 and 9. The second pass searches from 18 and reads B
                    // between 26 and 27. The third search, from 36, finds nothing, which ends the
                    // loop.
                    int endServerIndex = 0;

                    // The loop for one query ends when an opening or closing tag is not found, or
                    // when the shared time budget has run out.
                    while ((startServerIndex >= 0) && (endServerIndex >= 0) && (queryLimitStopwatch.Elapsed < queryLimitTimeout))
                    {
                        // extract server names from data and verify that request is not linked with forbidden servers
                        if (endServerIndex > 0)
                        {
                            // Searching resumes past the previous closing tag, so the same pair is
                            // never read twice.
                            startServerIndex = query.XmlQueryData.IndexOf("<SERVER>", endServerIndex + "</SERVER>".Length);
                        }
                        else
                        {
                            startServerIndex = query.XmlQueryData.IndexOf("<SERVER>");
                        }

                        if (startServerIndex >= 0)
                        {
                            // Moving past "<SERVER>" makes the substring start at the first
                            // character of the server name.
                            startServerIndex = startServerIndex + "<SERVER>".Length;
                            endServerIndex = query.XmlQueryData.IndexOf("</SERVER>", startServerIndex);
                            if (endServerIndex >= 0)
                            {
                                string serverName = query.XmlQueryData.Substring(startServerIndex, endServerIndex - startServerIndex);
                                // Blank or whitespace-only names are skipped without a repository
                                // lookup.
                                if (!string.IsNullOrWhiteSpace(serverName))
                                {
                                    LicenseServer licenseServer = licenseServerRepository.GetByServerDescription(serverName);
                                    if (licenseServer != null && deniedServers.Contains(licenseServer.ID))
                                    {
                                        // Removal matches on QueryName, so every query sharing
                                        // this name is dropped, not just the current object.
                                        filteredQueries.RemoveAll(f => f.QueryName == query.QueryName); // based on the name
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return XMLBuilder.BuildGetQueryNamesMessage(filteredQueries);
        }

        /// <summary>
        /// Builds chart data for denials grouped by request.GroupBy, and deniedServersIds is passed
        /// to each repository call. "Hour" uses GetGroupByHour and fills the builder's second data
        /// slot. "Day" groups raw denials in memory by local date. Any other value runs GetByGroup
        /// against a time limit. A null GroupBy yields a "No Group-by value" error.
        /// </summary>
        public static async Task<object> ProcessGetDenialsChartRequest(IAnalyzer analyzer, List<int> deniedServersIds)
        {
            object res = null;

            var request = analyzer.GetDenialsChartRequest();

            var repository = new DenialRepository(analyzer.CustomerName);
            if (request.GroupBy != null)
            {
                if (request.GroupBy == "Hour")
                {
                    IList<DenialsGroupByDate> denials = repository.GetGroupByHour(request, deniedServersIds);
                    res = ResponseBuilder.BuildDenialsChartMessage(analyzer, null, denials, request, analyzer.ReqHeader);
                }
                else
                {
                    #region Calculate time based chart data by the group

                    IList<DenialsGroupBy> denials = null;
                    if (request.GroupBy == "Day")
                    {
                        denials = CreateGroupedByDayDenialsList(repository.GetByAttributes(request, deniedServersIds), analyzer.ReqHeader);
                    }
                    else
                    {
                        // We have to limit the time to search in the DB. max 100 seconds
                        var timeOut = Task.Delay(1000 * 100);

                        // Task.Delay(1000 * 100) is 100,000 ms, or 100 seconds, started before the
                        // query task. If the delay finishes first, an error is returned. WhenAny
                        // does not cancel the query task, so that task keeps running after this
                        // method returns.
                        var getByGroupTask = repository.GetByGroup(request, deniedServersIds);

                        // WhenAny returns whichever task finished first, and comparing it with
                        // getByGroupTask tells which one won. Reading .Result then does not block,
                        // because the task has already finished. If the task faulted, .Result
                        // throws an AggregateException.
                        if (await Task.WhenAny(getByGroupTask, timeOut) == getByGroupTask)
                        {
                            denials = getByGroupTask.Result;
                        }
                        else
                        {
                            // Builds hints for the timeout error. A hint to specify features is
                            // added when none were requested. A hint to reduce the time period is
                            // added when the span is longer than one month. Example: for a 45-day
                            // span, the end minus one month is still after the start, so the
                            // period hint is added. A 20-day span gets no period hint.
                            List<string> howToExeuteQuicklyList = new List<string>();
                            if (request.Features.IsNullOrEmpty())
                            {
                                howToExeuteQuicklyList.Add(" specify features ");
                            }

                            // If StartTimeUTC is null, the lifted > comparison is false, so no
                            // period hint is added.
                            if (request.EndTimeUTC.HasValue && (request.EndTimeUTC.Value.AddMonths(-1) > request.StartTimeUTC))
                            {
                                howToExeuteQuicklyList.Add(" reduce time period");
                            }

                            string howToResolveErrorString = "Please limit your search.";
                            howToResolveErrorString += string.Join(",", howToExeuteQuicklyList);

                            return res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.XML_ERROR, "Query took too long." + howToResolveErrorString);
                        }

                        // For HourInDay, each group's Name holds an hour number in UTC. That hour
                        // is added to the start date's midnight and converted to the request's
                        // time zone, and only the local hour is kept. Example: "14" in a UTC+2
                        // zone becomes "16". Any hour from 0 to 23 that is still missing is added
                        // with a count of 0.
                        if (request.GroupBy == "HourInDay")
                        {
                            if (denials == null)
                            {
                                denials = new List<DenialsGroupBy>();
                            }

                            // convert date to local date
                            foreach (var denialsGroupBy in denials)
                            {
                                DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(request.StartTimeUTC.Value.Date.AddHours(int.Parse(denialsGroupBy.Name.Trim())), analyzer.ReqHeader.TimeZoneData);
                                denialsGroupBy.Name = localTime.Hour.ToString();
                            }

                            // add hoe which do not exist
                            for (int i = 0; i < 24; i++)
                            {
                                // Exists is a member of List<T>, not IList<T>, hence the cast.
                                if (!((List<DenialsGroupBy>)denials).Exists(r => r.Name == i.ToString()))
                                {
                                    denials.Add(new DenialsGroupBy(0, i.ToString()));
                                }
                            }

                            // Sorting on the parsed integer puts "10" after "9" instead of after
                            // "1".
                            denials = denials.OrderBy(r => int.Parse(r.Name)).ToList();
                        }
                        else
                        {
                            // Convert dates from UTC to Local Time
                            foreach (var denialsGroupBy in denials)
                            {
                                if (denialsGroupBy.Name.IsNullOrEmpty())
                                {
                                    denialsGroupBy.Name = TimeZoneInfo.ConvertTimeFromUtc(denialsGroupBy.DateName, analyzer.ReqHeader.TimeZoneData).ToString(analyzer.ReqHeader.TimeFormat, CultureInfo.InvariantCulture);
                                }
                            }
                        }
                    }

                    res = ResponseBuilder.BuildDenialsChartMessage(analyzer, denials, null, request, analyzer.ReqHeader);
                    #endregion
                }
            }
            else
            {
                res = ResponseBuilder.BuildErrorMessage(analyzer, MessageErrorCodes.XML_ERROR, "No Group-by value");
            }

            return res;
        }

        /// <summary>
        /// Sums NumOfLicenses per local calendar day in the request's time zone. Each time is
        /// truncated to its date after conversion, so a denial at 23:30 UTC in a UTC+2 zone counts
        /// on the next day. SortedDictionary keeps the days ascending, so the list comes out in
        /// time order, and days with no denials are absent. A missing header or time zone is logged
        /// and returns null. Null denials also return null, while an empty list returns an empty
        /// list.
        /// </summary>
        private static IList<DenialsGroupBy> CreateGroupedByDayDenialsList(IList<Denial> denials, RequestHeader header)
        {
            IList<DenialsGroupBy> groupedDenialsList = null;

            if (header == null || header.TimeZoneData == null)
            {
                _logger.Error("Cannot compute denials per day since there is no time zone data in request");
                return groupedDenialsList;
            }

            if (denials != null)
            {
                SortedDictionary<DateTime, long> groupByValues = new SortedDictionary<DateTime, long>();
                foreach (Denial denial in denials)
                {
                    // SpecifyKind marks the stored value as UTC. ConvertTimeFromUtc throws for a
                    // value whose Kind is Local, so this keeps the conversion working whatever
                    // Kind the repository produced.
                    DateTime adjustedTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(denial.ActionTimeUtc, DateTimeKind.Utc), header.TimeZoneData);
                    adjustedTime = adjustedTime.Date;

                    if (groupByValues.ContainsKey(adjustedTime))
                    {
                        groupByValues[adjustedTime] = groupByValues[adjustedTime] + denial.NumOfLicenses;
                    }
                    else
                    {
                        groupByValues.Add(adjustedTime, denial.NumOfLicenses);
                    }
                }

                // convert the dictionary to IList<DenialsGroupBy>
                groupedDenialsList = new List<DenialsGroupBy>();
                foreach (DateTime key in groupByValues.Keys)
                {
                    // Each key is a local midnight, formatted with the request's TimeFormat under
                    // the invariant culture to form the day label.
                    groupedDenialsList.Add(new DenialsGroupBy(groupByValues[key], key.ToString(header.TimeFormat, CultureInfo.InvariantCulture)));
                }
            }

            return groupedDenialsList;
        }

        /// <summary>
        /// Records a request to close the application that holds a license. The in-use session is
        /// found by server, vendor, feature, user, workstation and handle. If nothing matches, the
        /// license is treated as already released, which is logged at info level, and the user is
        /// asked to refresh. Otherwise an AppShutdownRequest is stored with the session's ID and
        /// the current UTC time. This handler only stores that row.
        /// </summary>
        public static string ProcessCloseApplicationRequest(XmlAnalyzer analyzer)
        {
            var request = analyzer.GetAppShutRequest();
            var usedLicenseRepo = new LicenseInUseRepository(analyzer.CustomerName);
            CurrentSessionHeader src = usedLicenseRepo.GetCurrentByAttributes1(request.ServerName, request.Vendor, request.FeatureName, request.UserName, request.Workstation, request.Handle);
            if (src == null)
            {
                _logger.Info(string.Format("Cannot find license in use at server: {0}, vendor: {1}, feature: {2}, for user: {3} on workstation: {4} with handle: {5}",
                                           request.ServerName, request.Vendor, request.FeatureName, request.UserName, request.Workstation, request.Handle));
                return XMLBuilder.BuildErrorMessage("The license was already released. Please click refresh to see updated results.");
            }

            var repo = new AppShutdownReqRepository(analyzer.CustomerName);
            repo.Add(new AppShutdownRequest
            {
                UsedLicenseID = src.SessionID,
                RequestTimeUTC = DateTime.UtcNow
            });

            return XMLBuilder.BuildCloseApplicationReportMessage();
        }

        /// <summary>
        /// Updates a batch of feature descriptions, gated by the "configuration_form_update"
        /// permission with useACL passed through. The reply is set to success once the permission
        /// passes. A false return from UpdateFeaturesDescription appends the repository's
        /// errorMessage, with null treated as empty. The inner catch handles repository failures.
        /// The outer catch handles failures in the permission check, in deserializing //ULM/PARAMS,
        /// or in the denial branch.
        /// </summary>
        public static string ProcessUpdateFeaturesDescriptionList(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            var resp = "";
            try
            {
                if (CheckPermissionAllowed("configuration_form_update", session, useACL))
                {
                    resp = XMLBuilder.BuildSuccessMessage();
                    var request = analyzer.DeserializeRequest<UpdateFeaturesDescriptionList>("//ULM/PARAMS");

                    try
                    {
                        var featureRepo = new FeatureDescriptionRepository(analyzer.CustomerName);
                        string errorMessage;
                        if (!featureRepo.UpdateFeaturesDescription(request, out errorMessage))
                        {
                            resp = XMLBuilder.BuildErrorMessage("Failed to update feature description list " + (errorMessage ?? String.Empty));
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Failed to update feature description list", e);
                        resp = XMLBuilder.BuildErrorMessage("Failed to update feature description list");
                    }
                }
                else
                {
                    _logger.Error(string.Format("User {0} does not have permissions to update feature description list", session.SessionUser.UserName));
                    resp = XMLBuilder.BuildErrorMessage("You do not have permissions to update feature description list");
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to update feature description list", ex);
                resp = XMLBuilder.BuildErrorMessage("Failed to update feature description list");
            }

            return resp;
        }

        /// <summary>
        /// Looks up the named user through GetByUserName, passing two true flags and the logger.
        /// The builder also receives the request header and customer name.
        /// </summary>
        public static string ProcessGetUserDescription(XmlAnalyzer analyzer)
        {
            string userName = analyzer.GetUserName();
            var repository = new UserRepository(analyzer.CustomerName);

            return XMLBuilder.BuildUserDescriptionMessage(repository.GetByUserName(userName, true, true, _logger), analyzer.ReqHeader, analyzer.CustomerName);
        }

        /// <summary>
        /// Retires workstations by hostname after the "remove_workstation" permission check. A null
        /// or empty hostname list leaves the reply as an empty string. Any exception is logged and
        /// replaced by a generic removal error.
        /// </summary>
        public static string ProcessDeleteWorkstations(XmlAnalyzer analyzer, LoginSession session, bool useACL)
        {
            string resp = "";
            try
            {
                if (CheckPermissionAllowed("remove_workstation", session, useACL))
                {
                    List<String> workstationsHostnames = analyzer.GetWorkstationsList();

                    if (!workstationsHostnames.IsNullOrEmpty())
                    {
                        resp = DeleteWorkstations(workstationsHostnames, analyzer.CustomerName).AsString();
                    }
                }
                else
                {
                    _logger.ErrorFormat("User {0} does not have permissions to remove workstations", session.SessionUser.UserName);
                    resp = XMLBuilder.BuildErrorMessage("You do not have permissions to remove remove workstations");
                }
            }
            catch (Exception e)
            {
                resp = XMLBuilder.BuildErrorMessage("Fail to remove workstations");
                _logger.Error("ProcessDeleteWorkstations", e);
            }

            return resp;
        }

        /// <summary>
        /// Deletion goes through the customer's ActiveAgentUserService, found in CustomerMapper.Map
        /// by customer name. Hosts listed in AgentIsStillReporting produce an error that names
        /// them. Example: ["ws1","ws2"] gives "...still reporting: ws1, ws2". When that list is
        /// empty, a success context is returned.
        /// </summary>
        private static XmlUlmContext DeleteWorkstations(List<string> hostNameList, string custName)
        {
            if (hostNameList == null) throw new ArgumentNullException("hostNameList");

            var result = CustomerMapper.Map[custName].ActiveAgentUserService.DeleteComputers(hostNameList);
            if (result.AgentIsStillReporting.Any())
            {
                string computerStr = string.Join(", ", result.AgentIsStillReporting);
                return XMLBuilder.BuildErrorMessageContext("This workstations can not be retired since active agent is still reporting: " + computerStr);
            }

            return XMLBuilder.BuildSuccessMessageContext(null);
        }

        /// <summary>
        /// Clears console alerts. A list holding only -1 deletes every alert. Any other list clears
        /// just those ids, and a false result from the repository becomes an error. Example: [-1]
        /// calls DeleteAll, while [-1, 4] passes both ids to CLearEasyAdminAlerts. A null or empty
        /// list returns success with no change.
        /// </summary>
        public static string ProcessClearEasyAdminAlerts(XmlAnalyzer analyzer)
        {
            var resp = XMLBuilder.BuildSuccessMessage();
            List<int> idList = analyzer.GetAlertsIdList();

            if (idList != null && idList.Count > 0)
            {
                var userAlertsRepo = new ConsoleAlertRepository(analyzer.CustomerName);
                if (idList.Count == 1 && idList[0] == -1)
                {
                    userAlertsRepo.DeleteAll();
                }
                else if (!userAlertsRepo.CLearEasyAdminAlerts(idList))
                {
                    resp = XMLBuilder.BuildErrorMessage("failed to commit transaction");
                }
            }

            return resp;
        }

        /// <summary>
        /// Returns one page of users. The client's sort keys are mapped to User property names.
        /// Search columns are mapped only when the search text has non-whitespace characters. As
        /// with the other listings, CSV sets both bounds to -1 and skips the count. isCsv is passed
        /// to both the repository and the builder.
        /// </summary>
        public static object ProcessGetUsersForPage(IAnalyzer analyzer)
        {
            bool isCsv = analyzer.ReqHeader.XslFormat == CsvFormat;
            var request = analyzer.GetUsersForPage();

            if (!request.BaseInfo.PagingData.Sort.IsNullOrEmpty())
            {
                request.BaseInfo.PagingData.Sort = AnalyzeUsersSort(request.BaseInfo.PagingData.Sort);
            }

            if (!String.IsNullOrWhiteSpace(request.BaseInfo.PagingData.Search))
            {
                request.BaseInfo.PagingData.SearchColumns = AnalyzeSearchColumns(request.BaseInfo.PagingData.SearchColumns);
            }

            if (isCsv) // for report
            {
                request.BaseInfo.PagingData.StartRecord = -1;
                request.BaseInfo.PagingData.NumOfRecord = -1;
            }

            var repository = new UserRepository(analyzer.CustomerName);

            long count = 0;
            if (!isCsv)
            {
                count = repository.CountUsersForPage(request);
            }

            return ResponseBuilder.BuildUserForPageMessage(analyzer, repository.GetUsersForPage(request, isCsv), count, isCsv);
        }

        /// <summary>
        /// Returns only the user count. The request is used as parsed: no sort or search-column
        /// mapping is applied, and no CSV handling either.
        /// </summary>
        public static string ProcessCountGetUsersForPage(XmlAnalyzer analyzer)
        {
            var request = analyzer.GetUsersForPage();
            var repository = new UserRepository(analyzer.CustomerName);
            return XMLBuilder.BuildCountUserForPageMessage(repository.CountUsersForPage(request));
        }

        /// <summary>
        /// Maps the client's sort keys to User property names and keeps their order. The switch
        /// matches keys exactly and without trimming. Any other key is kept, trimmed, only if it
        /// equals the name of a runtime property of User, and otherwise it is dropped. Example:
        /// ["lname","Email"] gives ["LastName","Email"]. Both "default_group" and
        /// "DefaultGroupName" map to DefaultGroup.
        /// </summary>
        private static List<String> AnalyzeUsersSort(List<String> sortList)
        {
            List<String> res = new List<string>();

            foreach (var sortValue in sortList)
            {
                switch (sortValue)
                {
                    case "name":
                        res.Add("UserName");
                        break;

                    case "fname":
                        res.Add("FirstName");
                        break;

                    case "lname":
                        res.Add("LastName");
                        break;

                    case "dname":
                        res.Add("DisplayName");
                        break;

                    case "title":
                        res.Add("Title");
                        break;

                    case "phone":
                        res.Add("PhoneNumber");
                        break;

                    case "office":
                        res.Add("Office");
                        break;

                    case "description":
                        res.Add("Description");
                        break;

                    case "email":
                        res.Add("Email");
                        break;

                    case "enabled":
                        res.Add("IsValid");
                        break;

                    case "id":
                        res.Add("ID");
                        break;

                    case "department":
                        res.Add("Department");
                        break;

                    case "default_group":
                    case "DefaultGroupName":
                        res.Add("DefaultGroup");
                        break;

                    case "default_project":
                    case "DefaultProjectName":
                        res.Add("DefaultProject");
                        break;

                    default:
                        if(typeof(User).GetRuntimeProperties().ToList().Exists(p => p.Name == sortValue.Trim()))
                        {
                            res.Add(sortValue.Trim());
                        }
                        break;
                }
            }

            return res;
        }

        /// <summary>
        /// Maps the client's search column keys to User property names. A null or empty list, or an
        /// "all" entry, adds the ten text columns. "default_group" and "default_project" are
        /// accepted but add nothing. Entries are not de-duplicated, so ["all","email"] yields Email
        /// twice. Unknown keys go through the same User property check as sorting.
        /// </summary>
        private static List<string> AnalyzeSearchColumns(List<string> sortList)
        {
            var retVal = new List<string>();

            // One local delegate serves both the empty-list case and the "all" key, so the two
            // always add the same ten columns in the same order.
            Action all = () =>
            {
                retVal.Add("UserName");
                retVal.Add("FirstName");
                retVal.Add("LastName");
                retVal.Add("DisplayName");
                retVal.Add("Title");
                retVal.Add("PhoneNumber");
                retVal.Add("Office");
                retVal.Add("Description");
                retVal.Add("Email");
                retVal.Add("Department");
            };

            if (sortList.IsNullOrEmpty())
            {
                all();
            }
            else
            {
                foreach (string sortValue in sortList)
                {
                    switch (sortValue)
                    {
                        case "name":
                            retVal.Add("UserName");
                            break;

                        case "fname":
                            retVal.Add("FirstName");
                            break;

                        case "lname":
                            retVal.Add("LastName");
                            break;

                        case "dname":
                            retVal.Add("DisplayName");
                            break;

                        case "title":
                            retVal.Add("Title");
                            break;

                        case "phone":
                            retVal.Add("PhoneNumber");
                            break;

                        case "office":
                            retVal.Add("Office");
                            break;

                        case "description":
                            retVal.Add("Description");
                            break;

                        case "email":
                            retVal.Add("Email");
                            break;

                        case "department":
                            retVal.Add("Department");
                            break;

                        case "all":
                            all();
                            break;

                        case "default_group":
                            break;

                        case "default_project":
                            break;

                        default:
                            if (typeof(User).GetRuntimeProperties().ToList().Exists(p => p.Name == sortValue.Trim()))
                            {
                                retVal.Add(sortValue.Trim());
                            }
                            break;
                    }
                }
            }

            return retVal;
        }
    }
}
