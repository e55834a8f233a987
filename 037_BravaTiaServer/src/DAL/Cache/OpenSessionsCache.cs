/*
 * Serves a paged, filtered and sorted view of the currently open license sessions held in a
 * per-customer in-memory cache. GetActiveProductsPerPage reads the cached list once through Get,
 * chains lazy LINQ filters built from the request and the denied server ids, and optionally orders
 * the sequence by one column through TranslateSort. It then counts the filtered set if asked,
 * applies Skip/Take paging, and maps each remaining session to a CurrentlyConsumedLicense. The
 * Check helpers are the per-session predicates the filters call, and the static
 * CheckFeaturesContained overload holds the rule for matching a single feature spec.
 */
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.DAL.Cache
{
    public class OpenSessionsCache
    {
        /// <summary>
        /// Cache store that holds the session list under the key in _entityName; every read in this
        /// class goes through it.
        /// </summary>
        private IBravaTiaCacheManager _cacheManager;

        private string _domainName = "Sessions";

        /// <summary>
        /// Cache key under which the list of open sessions is stored and read by Get.
        /// </summary>
        private string _entityName = "CurrentlyConsumed";

        private string _customerName;

        private log4net.ILog _logger;

        /// <summary>
        /// Stores the collaborators as given; nothing is loaded here, so the cache is read only
        /// when Get is first evaluated.
        /// </summary>
        public OpenSessionsCache(IBravaTiaCacheManager cacheManager, string customerName, log4net.ILog logger)
        {
            this._cacheManager = cacheManager;
            this._customerName = customerName;
            this._logger = logger;
        }
        /// <summary>
        /// Factory that builds the cache manager from the customer's cache settings; customerName
        /// must be a key of CustomerMapper.Map, or the lookup fails before any object is built.
        /// </summary>
        public static OpenSessionsCache Create(string customerName, log4net.ILog logger)
        {
            return new OpenSessionsCache(new MSMemoryCacheManager(CustomerMapper.Map[customerName].Cache), customerName, logger);
        }
        /// <summary>
        /// Returns the list stored under "CurrentlyConsumed" as an IList of OpenSession; callers
        /// such as GetActiveProductsPerPage enumerate it directly, so a missing entry surfaces as
        /// an error there.
        /// </summary>
        public IList<OpenSession> Get
        {
            get
            {
                this._cacheManager.Exists(this._entityName);
                return this._cacheManager.Get<IList<OpenSession>>(this._entityName);
            }
        }
        /// <summary>
        /// Builds one page of sessions for the request and returns it with the total count; on any
        /// exception the error is logged and the result carries Sessions = null and TotalCount =
        /// -1. TotalCount is also -1 whenever returnCount is false.
        /// </summary>
        public CurrentlyConsumedResult GetActiveProductsPerPage(List<int> deniedServersIds, CurrentlyConsumedLicensesRequest request, Dictionary<string, string> columnsPermissions, bool returnCount)
        {
            // Initial values are what the caller receives if an exception is thrown before they
            // are assigned.
            IList<CurrentlyConsumedLicense> sessions = null;
            int totalCount = -1;
            // The filters below are lazy, so the shown order does not run them one by one over the
            // list; each session passes through the whole chain when the sequence is enumerated.
            try
            {
                // Only sessions flagged 'T' for statistics are considered. Server, vendor,
                // additional key and license type filters apply only when both Features and
                // Products are empty; a request with features or products is narrowed by those
                // lists instead, and the plain server/vendor fields are ignored. Example:
                // ServerName "S1" plus a non-empty Features list does not restrict by server. User
                // and group filters always apply when given, and sessions with a null GroupID are
                // dropped once a group list is supplied.
                IEnumerable<OpenSession> result = this.Get.Where(os => os.ShowInStatistics == 'T')
                    .Where(os => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(os.LicenseServerId))
                    .Where(os =>
                            !(request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty()) ||
                            string.IsNullOrWhiteSpace(request.ServerName) ||
                            os.ServerName == request.ServerName
                          )
                    .Where(os =>
                           !(request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty()) ||
                           string.IsNullOrWhiteSpace(request.VendorName) ||
                           os.Vendor == request.VendorName
                          )
                    .Where(os => request.Features.IsNullOrEmpty() || CheckFeaturesContained(request.Features, os))
                    .Where(os => request.Products.IsNullOrEmpty() || CheckProductsContained(request.Products, os))
                    .Where(os =>
                                !(request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty()) ||
                                request.AdditionalKey.IsNullOrEmpty() ||
                                CheckAdditionalkeyContained(request.AdditionalKey, os)
                               )
                    .Where(os =>
                                !(request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty()) ||
                                request.LicenseTypes.IsNullOrEmpty() ||
                                request.LicenseTypes.Contains(os.LicenseType)
                              )
                           .Where(os => request.UserIDs.IsNullOrEmpty() || request.UserIDs.Contains(os.UserID))
                           .Where(os => request.GroupIDS.IsNullOrEmpty() || (os.GroupID != null && request.GroupIDS.Contains((int)os.GroupID)));

                // Only the first sort column is used; any further entries in Sort are ignored.
                var pagingData = request.BaseInfo.PagingData;
                if (pagingData != null && pagingData.Sort != null && pagingData.Sort.Count > 0)
                {
                    this._logger.DebugFormatEx($"Order by: {pagingData.Sort[0]} {pagingData.Direction} ");
                    // The column and direction are trimmed and lower-cased here, so "UserName "
                    // and "username" select the same case in TranslateSort; a null Direction
                    // throws and ends in the catch block.
                    result = TranslateSort(result, pagingData.Sort[0].Trim().ToLower(), pagingData.Direction.Trim().ToLower());
                }
                // Counting enumerates the full filtered (and sorted) sequence before paging, so
                // TotalCount reflects every match, not just the page.
                if (returnCount)
                {
                    totalCount = result.Count();
                    this._logger.DebugFormatEx($"Number of total results in query: {totalCount}");
                }

                // Paging is skipped when either StartRecord or NumOfRecord is -1, which returns
                // all matches. Example: StartRecord 20 and NumOfRecord 10 yield matches 21 to 30
                // in sorted order.
                if (request.BaseInfo.PagingData != null && request.BaseInfo.PagingData.StartRecord != -1 && request.BaseInfo.PagingData.NumOfRecord != -1)
                {
                    result = result.Skip(request.BaseInfo.PagingData.StartRecord)
                                   .Take(request.BaseInfo.PagingData.NumOfRecord);
                }

                // Materializing here runs the filter chain again over the cached list, a second
                // pass when returnCount is true; the list must not change between the two passes
                // for the count and page to agree.
                sessions = result.Select(os => os.ToCurrentlyConsumed()).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error("Error GetActiveProductsPerPage", ex);
            }
            return new CurrentlyConsumedResult
            {
                Sessions = sessions,
                TotalCount = totalCount
            };
        }

        /// <summary>
        /// True when the session's AdditionalKey contains any one of the requested keys; a session
        /// with no AdditionalKey never matches. This logs the whole key list for every session
        /// checked.
        /// </summary>
        private bool CheckAdditionalkeyContained(IEnumerable<string> additionalKeys, OpenSession os)
        {
            this._logger.Debug("Checking AdditionalKey: " + string.Join(",", additionalKeys) + " ");
            if (os.AdditionalKey == null)
            {
                return false;
            }
            bool contained = false;
            foreach (string key in additionalKeys)
            {
                // Short-circuit OR means once a key matches the remaining keys are not tested,
                // though the loop still runs to the end.
                contained = contained || os.AdditionalKey.Contains(key);
            }
            return contained;
        }

        /// <summary>
        /// Matches a session when any requested product's Feature equals the session's ProductName
        /// and its Version is blank or equal to the session's Version. Example: product "CAD" with
        /// empty version matches every "CAD" session; with version "2.0" only sessions at "2.0".
        /// </summary>
        private bool CheckProductsContained(IEnumerable<FeatureVendorServer> products, OpenSession os)
        {
            this._logger.Debug("Checking Products: " + string.Join<FeatureVendorServer>(",", products) + " ");
            bool contained = false;
            foreach (FeatureVendorServer product in products)
            {
                contained = contained || (product.Feature == os.ProductName && (product.Version.IsNullOrWhiteSpace() || product.Version == os.Version));
            }
            return contained;
        }

        /// <summary>
        /// Matches when any one feature spec matches the session under the rules of the static
        /// overload below; an empty list would return false, but the caller only reaches this with
        /// a non-empty list.
        /// </summary>
        private bool CheckFeaturesContained(IEnumerable<FeatureVendorServer> features, OpenSession os)
        {
            this._logger.Debug("Checking Features: " + string.Join<FeatureVendorServer>(",", features) + " ");
            bool contained = false;
            foreach (FeatureVendorServer feature in features)
            {
                contained = contained || CheckFeaturesContained(feature, os);
            }
            return contained;
        }

        /// <summary>
        /// Maps the sort column name to a key selector; direction "asc" sorts ascending and any
        /// other value sorts descending. Unknown column names fall to the default case and sort by
        /// LmStartTimeUTC.
        /// </summary>
        private IOrderedEnumerable<OpenSession> TranslateSort(IEnumerable<OpenSession> list, string sort, string direction)
        {

            IOrderedEnumerable<OpenSession> result;
            // The input is already trimmed and lower-cased by the caller; doing it again here
            // keeps the switch correct for other callers.
            switch (sort.Trim().ToLower())
            {
                case "username":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.UserName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.UserName);
                    }
                    break;
                case "server":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.ServerName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.ServerName);
                    }

                    break;
                case "total_licenses":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Quantity);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Quantity);
                    }
                    break;
                case "license_no":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.NumOfLics);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.NumOfLics);
                    }
                    break;
                case "vendor":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Vendor);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Vendor);
                    }
                    break;
                case "feature":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.FeatureName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.FeatureName);
                    }


                    break;
                case "product_name":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.ProductName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.ProductName);
                    }
                    break;

                case "version":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Version);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Version);
                    }
                    break;
                case "workstation":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.HostName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.HostName);
                    }
                    break;

                case "ip":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.IP);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.IP);
                    }
                    break;
                case "starttime":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.StartTimeUTC);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.StartTimeUTC);
                    }
                    break;
                // Duration is derived from StartTimeUTC, so the order is inverted: ascending
                // duration puts the latest start first, since a later start means a shorter
                // running time so far.
                case "duration":

                    if (direction == "asc")
                    {
                        result = list.OrderByDescending(os => os.StartTimeUTC);

                    }
                    else
                    {
                        result = list.OrderBy(os => os.StartTimeUTC);
                    }
                    break;
                case "handle":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Handle);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Handle);
                    }
                    break;

                case "borrowed":
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Borrowed);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Borrowed);
                    }
                    break;
                case "linger_time":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.LingerTime);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.LingerTime);
                    }
                    break;
                // Uses the same LingerTime key as "linger_time", so both column names give the
                // same ordering.
                case "linger_due":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.LingerTime);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.LingerTime);
                    }
                    break;
                case "firstname":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.FirstName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.FirstName);
                    }
                    break;

                case "lastname":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.LastName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.LastName);
                    }
                    break;
                case "phone":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.PhoneNumber);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.PhoneNumber);
                    }
                    break;
                case "email":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Email);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Email);
                    }
                    break;
                case "recent_idle_time":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.RecentIdleTime);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.RecentIdleTime);
                    }
                    break;
                case "idle_times":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.IdleTime);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.IdleTime);
                    }
                    break;
                case "project":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.ProjectName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.ProjectName);
                    }
                    break;
                case "group":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.GroupName);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.GroupName);
                    }
                    break;
                case "license_type":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.LicenseType);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.LicenseType);
                    }
                    break;
                case "additional_key":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.AdditionalKey);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.AdditionalKey);
                    }
                    break;
                case "host_ids":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.HostIds);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.HostIds);
                    }
                    break;
                case "password":

                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.Password);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.Password);
                    }
                    break;
                // Any name not listed, including an empty string, ends here and orders by
                // LmStartTimeUTC.
                default:
                    if (direction == "asc")
                    {
                        result = list.OrderBy(os => os.LmStartTimeUTC);

                    }
                    else
                    {
                        result = list.OrderByDescending(os => os.LmStartTimeUTC);
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Tests one feature spec against a session; all five conditions must hold, and a blank or
        /// null field in the spec acts as a wildcard except for Version.
        /// </summary>
        internal static bool CheckFeaturesContained(FeatureVendorServer featureProperties, OpenSession os)
        {
            // Feature and vendor compare by exact string equality when the spec sets them.
            bool name = featureProperties.Feature.IsNullOrWhiteSpace() || featureProperties.Feature == os.FeatureName;
            bool vendor = featureProperties.Vendor.IsNullOrWhiteSpace() || featureProperties.Vendor == os.Vendor;
            // A null LicenseType in the spec matches any license type.
            bool type = featureProperties.LicenseType == null || featureProperties.LicenseType == os.LicenseType;
            // A session with no AdditionalKey fails whenever the spec names a key.
            bool key = featureProperties.AdditionalKey.IsNullOrWhiteSpace() || (os.AdditionalKey != null && featureProperties.AdditionalKey == os.AdditionalKey);
            // "AllVersions" matches any session version; a blank spec version matches only
            // sessions whose version is null or whitespace; otherwise the versions must be equal.
            // Example: spec "" against session "3.1" fails, spec "3.1" against "3.1" passes.
            bool version = featureProperties.Version == "AllVersions" || (featureProperties.Version.IsNullOrWhiteSpace() && (os.Version == null || os.Version.Trim() == "")) || (os.Version != null && (featureProperties.Version == os.Version));

            return name && vendor && type && key && version;
        }
    }
}
