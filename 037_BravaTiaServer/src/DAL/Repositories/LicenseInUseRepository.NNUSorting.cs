/*
 * Orders NNU usage results by the property names in PagingData.Sort, either in the database or in
 * memory. SortNNUUsage adds ORDER BY terms to an NHibernate QueryOver before it runs.
 * SortNNUNotUsed re-sorts a list of NNUUsage records that is already loaded, calling
 * SortByCriteria once per recognised name. Both read the same Sort list and apply the single
 * SortByAscending flag to every key, but only the query path knows "Usage".
 */
using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Criterion.Lambda;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate.Transform;
using BravaTia.Server.VO;
using BravaTia.Server.Logic;
using BravaTia.Server.DAL.Domain.TokenFlex;
using log4net;
using SeltaNo.Shared;
using BravaTia.Server.Services.DataContracts.NNU;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseInUseRepository));
        private static readonly int CHART_TOP_NUMBER_OF_RESULTS = 10;
        private void SortNNUUsage(IQueryOver<LicenseInUseHS, LicenseInUseHS> query, PagingData pagingData)
        {
            // Never assigned: QueryOver only reads the lambda expressions that mention it, to get
            // the property names, so it is never dereferenced.
            NNUUsage nnuUsageAlias = null;

            List<string> propertyNames = pagingData.Sort;
            // A null Sort leaves the query unordered, and an empty list adds no ordering.
            if (propertyNames == null) return;
            IQueryOverOrderBuilder<LicenseInUseHS, LicenseInUseHS> orderBy = null;
            foreach (string propertyName in propertyNames)
            {
                // Trim lets " Vendor" match, but the comparison stays case-sensitive.
                switch (propertyName.Trim())
                {
                    case "Vendor":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.Vendor);
                        break;
                    case "ServerName":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.ServerName);
                        break;
                    case "AssetInfo":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.AssetInfo);
                        break;
                    case "FeatureName":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.FeatureName);
                        break;
                    case "Version":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.Version);
                        break;
                    case "UserName":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.UserName);
                        break;
                    case "Quantity":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.Quantity);
                        break;
                    case "Usage":
                        orderBy = query.OrderByAlias(() => nnuUsageAlias.Usage);
                        break;
                }
                // Each matched name adds one more ordering term in list order, so the first name
                // is the primary sort key.
                if (orderBy != null)
                {
                    // Every key gets the same direction, since PagingData carries only one flag.
                    if (pagingData.SortByAscending)
                        orderBy.Asc();
                    else
                        orderBy.Desc();
                }
            }
        }

        /// <summary>
        /// Sorts the NNU usage list by the requested properties
        /// </summary>
        /// <param name="list">The list of NNU Usage </param>
        /// <returns> Return the sorted list </returns>
        private IList<NNUUsage> SortNNUNotUsed(IList<NNUUsage> list, PagingData pagingData)
        {
            List<string> propertyNames = pagingData.Sort;
            // When IsNullOrEmpty reports true, the input list is returned untouched.
            if (propertyNames.IsNullOrEmpty() == false)
            {
                // Each recognised name re-sorts the whole list, and LINQ OrderBy is stable, so the
                // last name becomes the primary key and earlier ones only break ties. For example,
                // Sort ["Vendor","UserName"] orders by UserName, with equal user names kept in
                // Vendor order. This is the reverse of SortNNUUsage.
                foreach (string propertyName in propertyNames)
                {
                    switch (propertyName.Trim())
                    {
                        case "Vendor":
                            SortByCriteria(lic => lic.Vendor, pagingData, ref list);
                            break;
                        case "ServerName":
                            SortByCriteria(lic => lic.ServerName, pagingData, ref list);
                            break;
                        case "AssetInfo":
                            SortByCriteria(lic => lic.AssetInfo, pagingData, ref list);
                            break;
                        case "FeatureName":
                            SortByCriteria(lic => lic.FeatureName, pagingData, ref list);
                            break;
                        case "Version":
                            SortByCriteria(lic => lic.Version, pagingData, ref list);
                            break;
                        case "UserName":
                            SortByCriteria(lic => lic.UserName, pagingData, ref list);
                            break;
                        case "Quantity":
                            SortByCriteria(lic => lic.Quantity, pagingData, ref list);
                            break;
                        // "Usage" is not handled here, so it and unknown names leave the order as
                        // it is.
                        default:
                            break;
                    }
                }
            }
            // May be a new list built by SortByCriteria, not the instance that was passed in.
            return list;
        }

        /// <summary>
        /// Sorts the list by the given key
        /// </summary>
        /// <param name="keySelector">Function that selects the key to sort by</param>
        private static void SortByCriteria<TKey>(Func<NNUUsage, TKey> keySelector, PagingData pagingData, ref IList<NNUUsage> list)
        {
            // Replaces the caller's reference through ref instead of sorting in place, so the list
            // the caller passed in keeps its order. ToList builds the result at once, so the next
            // call sorts a finished list.
            if (pagingData.SortByAscending)
            {
                list = list.OrderBy(keySelector).ToList();
            }
            else
            {
                list = list.OrderByDescending(keySelector).ToList();
            }
        }
    }
}
