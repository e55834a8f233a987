/*
 * Lists the column names used for license data and groups a server's current license features by
 * vendor. The grouping method runs one query in the caller's session and does the grouping in
 * memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Hql.Ast.ANTLR;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using NHibernate.Engine;
using NHibernate.SqlTypes;
using NHibernate.Type;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using BravaTia.Server.Services.DataContracts;
using System.Threading.Tasks;
using System.Linq.Expressions;
using NHibernate.Criterion.Lambda;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Column identifiers shared by code in this partial class; the values are fixed strings,
        /// so any mapping or query that uses them must use the same spelling.
        /// </summary>
        public static class Columns
        {
            public const string ServerName = "server_name";
            public const string Vendor = "vendor";
            public const string VendorString = "vendor_string";
            public const string LicenseName = "name";
            public const string ProductName = "product_name";
            public const string Version = "version";
            public const string LicenseType = "license_type";
            public const string AdditionalKey = "additional_key";
            public const string Total = "total";
            public const string TotalNamed = "total_named";
            public const string Used = "used";
            public const string Borrowed = "borrowed";
            public const string Available = "available";
            public const string ExpirationDate = "expiration_date";
            public const string SortOrder = "sort_order";
            public const string HostIds = "host_ids";
            public const string CheckoutPolicy = "checkout_policy";
        }

        private static async Task<Dictionary<string, List<string>>> LoadFeaturesGroupedByVendorAsync(
            LicenseServer server, ISession session)
        {
            // Only rows with no DateToUTC count, which excludes licenses with an end date; only
            // name and vendor are fetched.
            var result = await session.Query<License>()
                .Where(feature => feature.DateToUTC == null && feature.ParentServer == server)
                .Select(r => new BTuple<string, string>(r.Name, r.Vendor))
                .ToListAsync();
            // Example: (A,v1), (B,v1), (C,v2) becomes v1 → [A,B], v2 → [C]; names keep query order
            // and duplicates stay.
            return result.GroupBy(r => r.Vendor)
                .ToDictionary(
                g => g.Key,
                g => g.ToList().Select(fv => fv.Name).ToList());
        }
    }
}
