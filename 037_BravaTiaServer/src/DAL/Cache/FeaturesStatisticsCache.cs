/*
 * Keeps an in-memory, per-customer map from license ID to FeatureStatistics and answers filtered
 * queries over it. The map is loaded in full from a LicenseRepository the first time the Get
 * property is read. The refresh methods reload single features, or all features of one license
 * server, and overwrite map entries, usually on background tasks. RefreshFeatureStatistics changes
 * an in-use count in place by a delta. Until Get has run once, the public refresh methods do
 * nothing. The query methods chain LINQ filters over the map's values, and GetLicenses adds
 * multi-key sorting, an optional total count and skip/take paging.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using BravaTia.Server.DAL.Repositories;
using System.Linq;
using NHibernate.Cfg;
using System.Linq.Expressions;
using BravaTia.Server.Services.DataContracts.NNU;
using System.Threading.Tasks;
using log4net;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Cache
{
    /// <summary>
    /// One instance serves one customer, and its map is shared by every query and refresh made
    /// through it.
    /// </summary>
    public class FeaturesStatisticsCache
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(FeaturesStatisticsCache));

        /// <summary>
        /// Keyed by LicenseId and null until Get first runs. Refreshes swap in whole new objects,
        /// while RefreshFeatureStatistics mutates an object that is already stored.
        /// </summary>
        private ConcurrentDictionary<int, FeatureStatistics> _featuresStatistics;

        /// <summary>
        /// Passed to each LicenseRepository this cache creates, so loads and refreshes read only
        /// this customer's data.
        /// </summary>
        private string _customerName;

        public FeaturesStatisticsCache(string customerName)
        {
            _customerName = customerName;
        }

        #region Properties

        /// <summary>
        /// Lazy loader that every query goes through. The first read loads all statistics. Later
        /// reads return the same dictionary instance, so rows added by refreshes are visible to
        /// callers holding it.
        /// </summary>
        private ConcurrentDictionary<int, FeatureStatistics> Get
        {
            get
            {
                if (_featuresStatistics is null)
                {
                    try
                    {
                        _logger.DebugFormatEx($"Features Statistics Cache for customer: {_customerName} does not exist. Initializing...");

                        var repository = new LicenseRepository(_customerName);

                        var features = repository.GetFeaturesStatistics();

                        // ToDictionary throws ArgumentException if two rows share a LicenseId.
                        // That exception lands in the catch below, like a repository failure does.
                        _featuresStatistics = new ConcurrentDictionary<int, FeatureStatistics>(features.ToDictionary(s => s.LicenseId));
                    }
                    catch (Exception e)
                    {
                        _logger.Fatal("Error initializing Features Cache", e);
                        // An empty map is stored rather than leaving null, so later reads do not
                        // retry the full load. Rows can still arrive through the refresh methods,
                        // and GetFeaturesStatistics reloads absent IDs on demand.
                        _featuresStatistics = new ConcurrentDictionary<int, FeatureStatistics>();
                    }
                }

                return _featuresStatistics;
            }
        }

        #endregion Properties

        /// <summary>
        /// True only while the map was never built. The refresh methods bail out then, so updates
        /// sent before the first query are dropped instead of starting a full load.
        /// </summary>
        private bool CacheIsDown()
        {
            if (_featuresStatistics is null)
            {
                _logger.Debug("Features statistics cache is empty and will not be updated");
                return true;
            }

            return false;
        }

        #region Refresh LM 
        /// <summary>
        /// Adds delta to the cached in-use count. For example, 3 in use with delta -1 leaves 2.
        /// Because the stored object is changed in place, lists returned earlier by the query
        /// methods show the new value too. Messages go to the caller's logger, not the class
        /// logger.
        /// </summary>
        public void RefreshFeatureStatistics(int featureID, int delta, ILog logger)
        {
            if (CacheIsDown()) return;

            logger.DebugFormat("Updating statistics for feature ID: {0} with: {1}", featureID, delta);

            // The ID here is the map key, the LicenseId used when the map was built.
            if (_featuresStatistics.TryGetValue(featureID, out var featureStat))
            {
                featureStat.NumOfLicensesInUse += delta;
                logger.DebugFormat("Updating statistics for {0}", featureStat);
            }
            else
            {
                logger.DebugFormat("Feature ID: {0} does not exist in cache. Going for refresh from DB", featureID);
                // RefreshFeature queues a background reload, so the delta is not applied for an
                // unknown ID. The reloaded row carries whatever in-use count the repository holds.
                RefreshFeature(featureID);
            }
        }

        /// <summary>
        /// Returns at once. The reload of every feature on the server runs on a thread pool task,
        /// and its errors are only logged inside RefreshFeaturesInternal.
        /// </summary>
        public void RefreshLM(int licenseServerID)
        {
            if (CacheIsDown()) return;

            _logger.DebugFormat("Refreshing Features Statistics Cache for license server: {0}", licenseServerID);

            // The task is discarded, so nothing waits for it or observes when it finishes.
            _ = Task.Run(() =>
              {
                  RefreshFeaturesInternal(null, licenseServerID);
              });
        }
        #endregion 

        #region Refresh Features


        /// <summary>
        /// With runAsync true, the call returns before the reload. With false, the caller blocks
        /// until the repository rows are in the map. A null or empty list reaches
        /// RefreshFeaturesInternal and is ignored there.
        /// </summary>
        public void RefreshFeatures(ICollection<int> featureIDs, bool runAsync = true)
        {
            if (CacheIsDown()) return;

            // The IsDebugEnabled check avoids building the joined ID string when debug logging is
            // off.
            if (_logger.IsDebugEnabled && featureIDs is not null && featureIDs.Any())
            {
                _logger.DebugFormat("Refreshing Features Statistics Cache for feature IDS: {0}", string.Join(",", featureIDs));
            }

            if (runAsync)
            {
                _ = Task.Run(() =>
                  {
                      RefreshFeaturesInternal(featureIDs);
                  });
                return;
            }

            RefreshFeaturesInternal(featureIDs);
        }

        /// <summary>
        /// Uses the default runAsync, so the single-feature reload always runs in the background.
        /// </summary>
        public void RefreshFeature(int featureID)
        {
            RefreshFeatures(new[] { featureID });
        }

        /// <summary>
        /// Needs a non-empty ID list, a server ID, or both. Rows come from the repository filtered
        /// by what was given and are upserted by LicenseId. Entries the repository no longer
        /// returns stay in the map. Exceptions are logged and swallowed, so synchronous callers
        /// cannot tell that a reload failed.
        /// </summary>
        private void RefreshFeaturesInternal(ICollection<int> featureIDs, int? licenseServerID = null)
        {
            try
            {
                // we need to refresh all the features of a license server or for a feature
                if (featureIDs is not null && featureIDs.Any() || licenseServerID.HasValue)
                {
                    // A new repository is created per refresh, scoped to this cache's customer.
                    var repository = new LicenseRepository(_customerName);

                    var features = repository.GetFeaturesStatistics(featureIDs, licenseServerID);

                    if (!features.IsNullOrEmpty())
                    {
                        foreach (var fs in features)
                        {
                            // The indexer adds new IDs and replaces existing ones, which discards
                            // any delta applied earlier by RefreshFeatureStatistics on the old
                            // object.
                            _featuresStatistics[fs.LicenseId] = fs;
                        }
                    }
                }
                else
                {
                    _logger.Debug("Empty refresh list. Ignoring");
                }
            }
            catch (Exception e)
            {
                _logger.Fatal("Error refreshing Features Cache", e);
            }
        }
        #endregion

        /// <summary>
        /// Returns one entry per requested ID, in request order, and repeats entries for duplicate
        /// IDs. IDs missing from the map are first reloaded synchronously. If the repository still
        /// lacks one, the indexer on the last line throws KeyNotFoundException.
        /// </summary>
        public ICollection<FeatureStatistics> GetFeaturesStatistics(IList<int> featureIDs)
        {
            // Reading Get first ensures the map exists, so the later RefreshFeatures call is not
            // skipped by CacheIsDown.
            var statistics = Get;

            var featuresNotFound = featureIDs.Where(featureId => !statistics.ContainsKey(featureId)).ToList();

            if (featuresNotFound.Count > 0)
            {
                _logger.InfoFormat("Not all keys exist in features statistics cache. Refreshing missing IDs: {0}", string.Join(", ", featuresNotFound));

                RefreshFeatures(featuresNotFound, false);
            }

            // statistics is the same dictionary the synchronous refresh wrote into, so IDs loaded
            // just now are found here.
            return featureIDs.Select(f => statistics[f]).ToList();
        }

        /// <summary>
        /// Each field of featureProperties is an optional filter, and a blank value matches any
        /// row. Comparisons are exact and case-sensitive. The stored LicenseType text is parsed
        /// with Enum.Parse, which throws if it is not a LicenseTypes name. For Version,
        /// "AllVersions" matches every row. A blank value matches only rows whose version is null
        /// or whitespace. For example, "" matches "  " but not "2.0". Any other value must equal
        /// fs.Version exactly.
        /// </summary>
        internal static bool FeaturePropertiesMatch(FeatureVendorServer featureProperties, FeatureStatistics fs) =>
            (featureProperties.Feature.IsNullOrWhiteSpace() || featureProperties.Feature == fs.FeatureName)
            && (featureProperties.Vendor.IsNullOrWhiteSpace() || featureProperties.Vendor == fs.Vendor)
            && (!featureProperties.LicenseType.HasValue || featureProperties.LicenseType == (LicenseTypes)Enum.Parse(typeof(LicenseTypes), fs.LicenseType))
            && (featureProperties.AdditionalKey.IsNullOrWhiteSpace() || fs.AdditionalKey != null && featureProperties.AdditionalKey == fs.AdditionalKey)
            && (featureProperties.Version == "AllVersions" || ((featureProperties.Version.IsNullOrWhiteSpace() && (fs.Version == null || fs.Version.Trim() == "")) ||
                                                          (fs.Version != null && featureProperties.Version == fs.Version)))
            && (featureProperties.Server.IsNullOrWhiteSpace() || featureProperties.Server == fs.Server);

        #region Main Interface Methods 


        /// <summary>
        /// Keeps only visible, active rows: ShowInStatistics 'T', no DateToUTC, server state '1',
        /// and not on a denied server. Server, vendor, feature and key arguments are trimmed and
        /// compared case-insensitively, and blank ones are ignored. Version follows the same rules
        /// as FeaturePropertiesMatch without trimming. licenseType is compared by its enum name.
        /// </summary>
        public IList<FeatureStatistics> GetByAttributes(string feature, string version, string server, string vendor, List<int> deniedServersIds, LicenseTypes? licenseType = null, string additionalKey = null)
        {
            var result = Get.Select(fs => fs.Value)
                            .Where(fs => fs.ShowInStatistics == 'T')
                            .Where(fs => fs.DateToUTC is null && fs.LicenseServerEnabled == '1')
                            .Where(fs => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(fs.LicenseServerId))
                            .Where(fs => string.IsNullOrWhiteSpace(server) || string.Equals(fs.Server, server.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(fs => string.IsNullOrWhiteSpace(vendor) || string.Equals(fs.Vendor, vendor.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(fs => string.IsNullOrWhiteSpace(feature) || string.Equals(fs.FeatureName, feature.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(fs => string.IsNullOrWhiteSpace(additionalKey) || string.Equals(fs.AdditionalKey, additionalKey.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(fs => (version == "AllVersions") || ((version.IsNullOrWhiteSpace() && (fs.Version == null || fs.Version.Trim() == "")) || (fs.Version != null && version == fs.Version)))
                            .Where(fs => licenseType == null || fs.LicenseType == licenseType.Value.ToString());

            return result.ToList();
        }

        /// <summary>
        /// No visibility, date or server-state filter is applied, so obsolete and disabled rows are
        /// included. vendor is trimmed before use and must not be null.
        /// </summary>
        public IList<FeatureStatistics> GetByVendor(string vendor)
        {
            var result = Get.Select(fs => fs.Value)
                            .Where(fs => string.Equals(fs.Vendor, vendor.Trim(), StringComparison.OrdinalIgnoreCase)); ;

            return result.ToList();
        }

        /// <summary>
        /// GroupBy key projection yields each vendor name once, across rows of the server in any
        /// state.
        /// </summary>
        public IList<string> GetVendorsOfLicenseServer(int licenseServerID)
        {
            var vendors = Get.Where(fs => fs.Value.LicenseServerId == licenseServerID)
                            .GroupBy(fs => fs.Value.Vendor)
                            .Select(g => g.Key);

            return vendors.ToList();
        }

        /// <summary>
        /// Returns one row per license server, keeping the first row seen for each LicenseServerId.
        /// includeDisabled keeps any server state except '2'. Otherwise the state must pass IsTrue.
        /// Vendor is matched trimmed and case-insensitively.
        /// </summary>
        public IList<FeatureStatistics> GetTokenFlexLicenseServersOfVendor(string vendor, bool includeDisabled, IList<int> deniedServers = null)
        {
            var result = Get.Where(fs => string.Equals(fs.Value.Vendor, vendor.Trim(), StringComparison.OrdinalIgnoreCase))
                            .Where(fs => fs.Value.IsLicenseServerTokenEnabled);

            if (includeDisabled)
                result = result.Where(fs => fs.Value.LicenseServerEnabled != '2');
            else
                result = result.Where(fs => fs.Value.LicenseServerEnabled.IsTrue());

            if (!deniedServers.IsNullOrEmpty())
                result = result.Where(fs => !deniedServers.Contains(fs.Value.LicenseServerId));

            return result.Select(fs => fs.Value).Distinct(new LambdaComparer<FeatureStatistics>((a, b) => a.LicenseServerId == b.LicenseServerId)).ToList();
        }

        /// <summary>
        /// Filters, optionally sorts, counts and pages visible non-package rows. Server, vendor,
        /// license-type and additional-key filters apply only when neither Features nor Products is
        /// given, because feature and product matches carry their own criteria. On any exception,
        /// Features is null and TotalCount keeps whatever value it had reached.
        /// </summary>
        public LicensesResult GetLicenses(LicenseInfoRequest request, List<int> deniedServersIds = null, bool returnCount = false)
        {
            IList<FeatureStatistics> fsTemp = null;
            // -1 is returned when returnCount is false or the failure came before counting.
            int count   = -1;
            try
            {
                // Gates the request-level server, vendor, type and key filters below.
                var noFeatureOrProductSelected = request.Features.IsNullOrEmpty() && request.Products.IsNullOrEmpty();

                var results = Get.Select(fs => fs.Value)
                                //only show product features for which the parent feature exists in db 
                                .Where(fs => fs.ShowInStatistics == 'T')
                                .Where(fs => fs.PackageID is null || fs.PackageID == 0)
                                .Where(fs => request.IncludeObsolete && fs.LicenseServerEnabled != '2' || (fs.DateToUTC is null && fs.LicenseServerEnabled == '1'))
                                .Where(fs => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(fs.LicenseServerId))
                                // filter features (and products features)
                                .Where(fs => request.Features.IsNullOrEmpty() || FilterFeaturesFunction(fs))
                                .Where(fs => request.Products.IsNullOrEmpty() || FilterFeaturesOnProducts(fs))
                                // filter server name choice
                                .Where(fs => !noFeatureOrProductSelected || string.IsNullOrWhiteSpace(request.ServerName) || string.Equals(fs.Server, request.ServerName.Trim(), StringComparison.OrdinalIgnoreCase))
                                // filter vendor choice
                                .Where(fs => !noFeatureOrProductSelected || string.IsNullOrWhiteSpace(request.VendorName) || string.Equals(fs.Vendor, request.VendorName.Trim(), StringComparison.OrdinalIgnoreCase))
                                .Where(fs => !noFeatureOrProductSelected || request.LicenseTypes.IsNullOrEmpty() || request.LicenseTypes.Contains((LicenseTypes)Enum.Parse(typeof(LicenseTypes), fs.LicenseType)))
                                .Where(fs => !noFeatureOrProductSelected || request.AdditionalKey.IsNullOrEmpty() || request.AdditionalKey.Contains(fs.AdditionalKey))
                                .Where(fs => request.ExcludeLicenseIds.IsNullOrEmpty() || !request.ExcludeLicenseIds.Contains(fs.LicenseId))
                                .Where(fs => string.IsNullOrWhiteSpace(request.BaseInfo.PagingData?.Search) || request.BaseInfo.PagingData.SearchColumns.IsNullOrEmpty() || SearchFilter(fs));

                var pagingData = request.BaseInfo.PagingData;

                // Every Sort key uses the single Direction. For example, Sort ["vendor","name"]
                // with "desc" orders by vendor descending, then by name descending. Any Direction
                // other than "asc", compared trimmed and lowercased, sorts descending.
                if (pagingData is not null && pagingData.Sort is not null && pagingData.Sort.Count > 0)
                {
                    IOrderedEnumerable<FeatureStatistics> orderEnumerator = null;

                    bool first = true;

                    // Get sortExpression
                    foreach (var orderBY in pagingData.Sort)
                    {
                        // iterate  to each field to Sort, and order by them.
                        var sortExpression = CreateSortExpression(orderBY);

                        if (first)
                        {
                            if (pagingData.Direction.ToLower().Trim() == "asc")
                                orderEnumerator = results.OrderBy(sortExpression);
                            else
                                orderEnumerator = results.OrderByDescending(sortExpression);

                            first = false;
                        }
                        else
                        {
                            if (pagingData.Direction.ToLower().Trim() == "asc")
                                orderEnumerator = orderEnumerator.ThenBy(sortExpression);
                            else
                                orderEnumerator = orderEnumerator.ThenByDescending(sortExpression);
                        }
                    }

                    // Stored back into results so the counting and paging below see the sorted
                    // order.
                    results = orderEnumerator.AsQueryable();
                }

                if (returnCount)
                {
                    // Count runs the whole filter chain, and ToList runs it again. The total and
                    // the page therefore come from two passes over the live dictionary. The count
                    // covers all matches, not just the page.
                    count = results.Count();
                    _logger.DebugFormatEx($"Number of total results in query: {count}");
                }

                // Paging needs both StartRecord and NumOfRecord to differ from -1. For example,
                // StartRecord 20 and NumOfRecord 10 return the 21st through 30th rows of the
                // sorted result.
                if (request.BaseInfo.PagingData is not null && request.BaseInfo.PagingData.StartRecord != -1 && request.BaseInfo.PagingData.NumOfRecord != -1)
                {
                    results = results.Skip(request.BaseInfo.PagingData.StartRecord)
                                        .Take(request.BaseInfo.PagingData.NumOfRecord);
                }

                fsTemp = results.ToList();
            }
            catch (Exception e)
            {
                _logger.Error("Error GetActiveProductsPerPage", e);
            }

            return new LicensesResult { Features = fsTemp, TotalCount = count };

            // A row matches when any requested product has its Feature equal to the row's
            // ProductName, and either has a blank version or one equal to the row's version. Once
            // res is true, || skips the remaining comparisons.
            bool FilterFeaturesOnProducts(FeatureStatistics fs)
            {
                var res = false;
                // search products on license -> "family based filtering"
                foreach (var product in request.Products)
                {
                    res = res || ((product.Feature == fs.ProductName) && (product.Version.IsNullOrWhiteSpace() || product.Version == fs.Version));
                }
                return res;
            }

            // A row matches when at least one requested feature matches under
            // FeaturePropertiesMatch. The list is an OR of criteria sets.
            bool FilterFeaturesFunction(FeatureStatistics fs)
            {
                // search features on license
                var res = false;
                foreach (var feature in request.Features)
                {
                    res = res || FeaturePropertiesMatch(feature, fs);
                }
                return res;
            }

            // Case-insensitive substring match over the selected columns. Only server_name, vendor
            // and name are recognised, so a column list without them matches no row.
            bool SearchFilter(FeatureStatistics featureStatistics)
            {
                var matchSearch = false;
                var searchString = request.BaseInfo.PagingData.Search;

                if (request.BaseInfo.PagingData.SearchColumns.Contains("server_name"))
                    matchSearch = featureStatistics.Server.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0;

                if (request.BaseInfo.PagingData.SearchColumns.Contains("vendor"))
                    matchSearch = matchSearch || featureStatistics.Vendor.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0;

                if (request.BaseInfo.PagingData.SearchColumns.Contains("name"))
                    matchSearch = matchSearch || featureStatistics.FeatureName.IndexOf(searchString, StringComparison.OrdinalIgnoreCase) >= 0;
                return matchSearch;
            }
        }

        /// <summary>
        /// Maps a column key to a key selector, and unknown keys sort by FeatureName. Selectors
        /// return object, so values are boxed and ordered with the default comparer of each boxed
        /// type.
        /// </summary>
        private Func<FeatureStatistics, object> CreateSortExpression(string orderBY)
        {
            switch (orderBY)
            {
                case "server_name":
                    return fs => fs.Server;
                case "vendor":
                    return fs => fs.Vendor;
                case "vendor_string":
                    return fs => fs.VendorString;
                case "name":
                    return fs => fs.FeatureName;
                case "product_name":
                    return fs => fs.ProductName;
                case "version":
                    return fs => fs.Version;
                case "license_type":
                    return fs => fs.LicenseType;
                case "additional_key":
                    return fs => fs.AdditionalKey;
                case "total":
                    return fs => fs.TotalNumOfLicenses;
                case "total_named":
                    return fs => fs.NamedQuantity;
                case "used":
                    return fs => fs.NumOfLicensesInUse;
                case "borrowed":
                    return fs => fs.NumOfBorrowedLicenses;
                case "available":
                    return fs => fs.AvailableLicenses;
                case "expiration_date":
                    return fs => fs.ExpirationDate;
                case "sort_order":
                    return fs => fs.SortOrder;
                case "host_ids":
                    return fs => fs.HostIds;
                case "checkout_policy":
                    return fs => fs.DupGroup;
                default:
                    return fs => fs.FeatureName;
            }
        }


        /// <summary>
        /// Returns rows of one package, including hidden ones. Obsolete rows, those with a
        /// DateToUTC or a server state other than '1', are dropped unless includeObsolete is set.
        /// </summary>
        public IList<FeatureStatistics> GetPackageLicenses(int packageID, bool includeObsolete)
        {
            var result = Get.Select(fs => fs.Value)
                            .Where(fs => fs.PackageID == packageID);

            if (!includeObsolete)
                result = result.Where(fs => fs.DateToUTC is null && fs.LicenseServerEnabled == '1');

            return result.ToList();
        }

        /// <summary>
        /// Returns visible, active, non-package rows not on denied servers. Returns null rather
        /// than an empty list when the query throws.
        /// </summary>
        public IList<FeatureStatistics> GetLicenseServerStatus(List<int> deniedServersIds = null)
        {
            IList<FeatureStatistics> results = null;
            try
            {
                results = Get.Select(fs => fs.Value)
                                //only show product features for which the parent feature exists in db 
                                .Where(fs => fs.ShowInStatistics == 'T')
                                .Where(fs => fs.PackageID is null || fs.PackageID == 0)
                                .Where(fs => fs.DateToUTC is null && fs.LicenseServerEnabled == '1')
                                .Where(fs => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(fs.LicenseServerId))
                                .ToList();
            }
            catch (Exception e)
            {
                _logger.Error("Error GetLicenseServerStatus", e);
            }
            return results;
        }

        /// <summary>
        /// Returns the first active Unmanaged row whose feature name and vendor match exactly and
        /// case-sensitively. Returns null if none matches or an error occurs. With several matches,
        /// the one returned depends on dictionary enumeration order.
        /// </summary>
        public FeatureStatistics GetLicenseUnmanagedFeature(string featureName, string vendor)
        {
            FeatureStatistics result = null;
            try
            {
                result = Get.Select(fs => fs.Value)
                                // find matching unmanaged feature
                                .Where(fs => fs.FeatureName == featureName)
                                .Where(fs => fs.Vendor == vendor)
                                .Where(fs => fs.DateToUTC is null && fs.LicenseServerEnabled == '1')
                                .Where(fs => fs.LicenseType == LicenseTypes.Unmanaged.ToString())
                                .FirstOrDefault();
            }
            catch (Exception e)
            {
                _logger.ErrorFormatEx($"Error GetLicenseUnmamangedFeature for feature: {featureName} vendor: {vendor}", e);
            }
            return result;
        }

        /// <summary>
        /// Lists distinct vendors that have node-locked rows on FLEXlm servers. No visibility, date
        /// or server-state filter is applied.
        /// </summary>
        public IList<string> GetNNUVendors(IList<int> deniedServers = null)
        {

            var result = Get.Where(fs => fs.Value.LicenseServerType == "FLEXlm")
                            .Where(fs => fs.Value.LicenseType == LicenseTypes.Nodelocked.ToString() || fs.Value.LicenseType == LicenseTypes.Node_locked_Subscription.ToString())
                            .Where(fs => deniedServers.IsNullOrEmpty() || !deniedServers.Contains(fs.Value.LicenseServerId))
                            .GroupBy(fs => fs.Value.Vendor)
                            .Select(g => g.Key);

            return result.ToList();
        }

        /// <summary>
        /// Returns one row per FLEXlm license server that has node-locked rows. Vendors are matched
        /// case-insensitively. includeDisabled keeps any state except '2', and otherwise the state
        /// must equal '1'.
        /// </summary>
        public IList<FeatureStatistics> GetNNULicenseServers(IList<string> vendors, bool includeDisabled, IList<int> deniedServers = null)
        {
            var result = Get.Where(fs => fs.Value.LicenseServerType == "FLEXlm")
                            .Where(fs => fs.Value.LicenseType == LicenseTypes.Nodelocked.ToString() || fs.Value.LicenseType == LicenseTypes.Node_locked_Subscription.ToString());

            if (!vendors.IsNullOrEmpty())
                result = result.Where(fs => vendors.Contains(fs.Value.Vendor, new LambdaComparer<string>((x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase))));

            if (includeDisabled)
                result = result.Where(fs => fs.Value.LicenseServerEnabled != '2');
            else
                result = result.Where(fs => fs.Value.LicenseServerEnabled == '1');

            if (!deniedServers.IsNullOrEmpty())
                result = result.Where(fs => !deniedServers.Contains(fs.Value.LicenseServerId));

            return result.Select(fs => fs.Value).Distinct(new LambdaComparer<FeatureStatistics>((a, b) => a.LicenseServerId == b.LicenseServerId)).ToList();
        }

        /// <summary>
        /// Lists distinct non-empty additional keys of FLEXlm node-locked rows. The list can be
        /// narrowed by vendor, case-insensitively, and by license server ID.
        /// </summary>
        public IList<string> GetNNUAssetInfoList(IList<string> vendors, IList<int> licenseServers, IList<int> deniedServers = null)
        {
            var result = Get.Where(fs => fs.Value.LicenseServerType == "FLEXlm")
                            .Where(fs => !fs.Value.AdditionalKey.IsNullOrEmpty())
                            .Where(fs => fs.Value.LicenseType == LicenseTypes.Nodelocked.ToString() || fs.Value.LicenseType == LicenseTypes.Node_locked_Subscription.ToString());

            if (!vendors.IsNullOrEmpty())
                result = result.Where(fs => vendors.Contains(fs.Value.Vendor, new LambdaComparer<string>((x, y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase))));

            if (!licenseServers.IsNullOrEmpty())
                result = result.Where(fs => licenseServers.Contains(fs.Value.LicenseServerId));

            if (!deniedServers.IsNullOrEmpty())
                result = result.Where(fs => !deniedServers.Contains(fs.Value.LicenseServerId));

            return result.GroupBy(fs => fs.Value.AdditionalKey)
                            .Select(g => g.Key)
                            .ToList();
        }

        // get all statistics that match the request, and also have valid informations (product has a feature that exists...)
        public IList<FeatureStatistics> GetNNULicenses(GetNNUAllocationRequest request, IList<int> deniedServersIds)
        {
            // Keeps servers in any state except '2' but drops rows with a DateToUTC. Server,
            // vendor and asset filters use plain Contains on the request lists, without the
            // case-insensitive comparer used in GetNNULicenseServers.
            var result = Get.Select(fs => fs.Value)
                .Where(fs => fs.LicenseServerType == "FLEXlm")
                .Where(fs => fs.ShowInStatistics == 'T')
                .Where(fs => fs.DateToUTC is null && fs.LicenseServerEnabled != '2')
                .Where(fs => deniedServersIds.IsNullOrEmpty() || !deniedServersIds.Contains(fs.LicenseServerId))
                .Where(fs => request.Servers.IsNullOrEmpty() || request.Servers.Contains(fs.LicenseServerId))
                .Where(fs => request.Vendors.IsNullOrEmpty() || request.Vendors.Contains(fs.Vendor))
                .Where(fs => request.AssetInfos.IsNullOrEmpty() || request.AssetInfos.Contains(fs.AdditionalKey))
                .Where(fs => fs.LicenseType == LicenseTypes.Nodelocked.ToString() || fs.LicenseType == LicenseTypes.Node_locked_Subscription.ToString());

            return result.ToList();
        }

        // get all licenses from a given server and vendor (includes disabled licenses as well)
        public IList<FeatureStatistics> GetByLicenseServerAndVendor(int licenseServerId, string vendor)
        {
            // Server state is not checked here, but rows with a DateToUTC are dropped. The vendor
            // must match exactly, including case.
            var result = Get.Where(fs => fs.Value.LicenseServerId == licenseServerId && fs.Value.Vendor == vendor && fs.Value.DateToUTC == null)
                .Select(fs => fs.Value);

            return result.ToList();
        }

        #endregion Main Interface Methods
    }
}
