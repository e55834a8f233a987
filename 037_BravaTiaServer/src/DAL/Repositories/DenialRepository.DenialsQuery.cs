/*
 * Narrows the stored denial records for reporting. GetWhereClause chains LINQ conditions from a
 * DenialChartRequest onto an IQueryable<Denial>. BuildDenialsQuery builds an NHibernate QueryOver
 * from a DenialsRequest using joins, OR groups and a correlated NOT EXISTS subquery from
 * GetExistsFeaturesNotInStatisticsQuery. GetTotalDenials counts the rows of that query in its own
 * session. GetLatestDenialDatePerLMHost reads the newest denial time for one host and port. Two
 * nested equality comparers key rows by server, vendor and feature name.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using SeltaNo.Shared;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial, int?>
    {
        private static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(DenialRepository));

        /// <summary>
        /// Returns the query with every filter the request sets added with AND; a request with no
        /// filters set returns the query unchanged. Each Where wraps the previous query, so nothing
        /// runs until the caller enumerates it.
        /// </summary>
        private IQueryable<Denial> GetWhereClause(DenialChartRequest request, IQueryable<Denial> denialQuery)
        {

            if (request.UserNames != null && request.UserNames.Count > 0)
            {
                // Matches the user name through the denial's user reference; a denial with no user
                // cannot match once this filter is set.
                denialQuery = denialQuery.Where(d => request.UserNames.Contains(d.DenialUser.UserName));
            }

            if (request.GroupIDS != null && request.GroupIDS.Count > 0)
            {
                denialQuery = denialQuery.Where(d => request.GroupIDS.Contains(d.DenialUserGroup.ID.Value));
            }

            if (!request.Workstations.IsNullOrEmpty())
            {
                denialQuery = denialQuery.Where(d => request.Workstations.Contains(d.WorkstationName));
            }

            if (!request.Features.IsNullOrEmpty())
            {
                List<string> Features = new List<string>(request.Features.Count);

                // Every entry's conditions are chained onto the same query, so a denial must meet
                // the conditions of all entries, not just one. A blank Server or Vendor in an
                // entry leaves that field unchecked, but the feature name is always compared.
                foreach (FeatureVendorServer featureToCheck in request.Features)
                {
                    if (!string.IsNullOrWhiteSpace(featureToCheck.Server))
                    {
                        denialQuery = denialQuery.Where(d => d.LicenseServer.Description.Equals(featureToCheck.Server));
                    }

                    if (!String.IsNullOrWhiteSpace(featureToCheck.Vendor))
                    {
                        denialQuery = denialQuery.Where(d => d.Vendor.Equals(featureToCheck.Vendor));
                    }

                    denialQuery = denialQuery.Where(d => d.FeatureName.Equals(featureToCheck.Feature));
                }
            }

            // These four request-level filters apply only when no features are given; with
            // features, server and vendor come from each feature entry instead.
            if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.ServerName))
            {
                denialQuery = denialQuery.Where(d => d.LicenseServer.Description.Equals(request.ServerName));
            }

            if (request.Features.IsNullOrEmpty() && !string.IsNullOrWhiteSpace(request.Vendor))
            {
                denialQuery = denialQuery.Where(d => d.Vendor.Equals(request.Vendor));
            }

            if (request.Features.IsNullOrEmpty() && !request.LicenseTypes.IsNullOrEmpty())
            {
                // Denials with no license type still pass, so only typed denials of other types
                // are removed.
                denialQuery = denialQuery.Where(d => d.LicenseType == null || request.LicenseTypes.Contains(d.LicenseType.Value));
            }

            if (request.Features.IsNullOrEmpty() && !request.AdditionalKey.IsNullOrEmpty())
            {
                // Denials with a null or empty additional key are kept whatever the request asks
                // for.
                denialQuery = denialQuery.Where(d => string.IsNullOrEmpty(d.AdditionalKey) || request.AdditionalKey.Equals(d.AdditionalKey));
            }

            if (request.StartTimeUTC.HasValue)
            {
                // Both time bounds are inclusive; either one can be set alone to leave that side
                // open.
                denialQuery = denialQuery.Where(d => d.ActionTimeUtc >= request.StartTimeUTC);
            }

            if (request.EndTimeUTC.HasValue)
            {
                denialQuery = denialQuery.Where(d => d.ActionTimeUtc <= request.EndTimeUTC);
            }

            if (request.GetTrueDenialsOnly)
            {
                // A denial with no status counts as a true denial here.
                denialQuery = denialQuery.Where(d => (int?)d.Status == (int)DenialStatus.TrueDenial || d.Status == null);
            }

            if (request.DenialCategories != null && request.DenialCategories.Count > 0)
            {
                denialQuery = denialQuery.Where(d => request.DenialCategories.Contains(d.DenialCategory));
            }

            if (!string.IsNullOrWhiteSpace(request.SearchByError))
            {
                // Substring match anywhere in the message; blank messages never match.
                denialQuery = denialQuery.Where(d => !string.IsNullOrWhiteSpace(d.DenialErrorMsg) && d.DenialErrorMsg.IsLike(request.SearchByError, MatchMode.Anywhere));
            }

            return denialQuery;
        }

        /// <summary>
        /// Builds a correlated subquery that selects the constant 1 for each current license
        /// (DateToUTC null) whose ShowInStatistics is 'F' and whose name equals the outer feature
        /// projection. A license with an empty or null server description or vendor matches any
        /// outer server or vendor. For example, a hidden license for feature F with an empty vendor
        /// hides denials of F from every vendor on the matching server. The caller wraps it in NOT
        /// EXISTS, so only the existence of a row matters, not the selected value.
        /// </summary>
        private QueryOver<License> GetExistsFeaturesNotInStatisticsQuery(IProjection feature, IProjection server, IProjection vendor, string serverNameToExclude = null)
        {
            // returns the statement 
            // (property == null) || (property == string.empty)
            Func<IProjection, ICriterion> IsNullOrEmpty = (property) =>
                Restrictions.Or(
                    Restrictions.IsNull(property),
                    Restrictions.Eq(property, string.Empty)
                );

            // All three projections come from the outer query and are needed to correlate the
            // subquery, so a missing one throws before any criteria are built.
            if (feature == null)
            {
                throw new ArgumentNullException(nameof(feature));
            }
            if (server == null)
            {
                throw new ArgumentNullException(nameof(server));
            }
            if (vendor == null)
            {
                throw new ArgumentNullException(nameof(vendor));
            }

            // These aliases are never assigned; the lambdas only use them to name the joined
            // entities in the generated SQL.
            License licenseAlias = null;
            LicenseServer licenseServer = null;

            var licenseName = Projections.Property(() => licenseAlias.Name);
            var licenseVendor = Projections.Property(() => licenseAlias.Vendor);
            var licenseServerName = Projections.Property(() => licenseServer.Description);
            var licenseShowInStatistics = Projections.Property(() => licenseAlias.ShowInStatistics);

            var licensesQuery = QueryOver.Of<License>(() => licenseAlias)
                .JoinAlias(item => item.ParentServer, () => licenseServer)
                .Where(Restrictions.Eq(licenseShowInStatistics, 'F'))
                .And(item => item.DateToUTC == null)
                .And(Restrictions.EqProperty(licenseName, feature))
                .And(Restrictions.Or(
                    IsNullOrEmpty(licenseServerName),
                    Restrictions.EqProperty(licenseServerName, server))) // && (IsNullOrEmpty(license.ParentServer.Name) || license.ParentServer.Name == server.Name))
                .And(Restrictions.Or(
                    IsNullOrEmpty(licenseVendor),
                    Restrictions.EqProperty(licenseVendor, vendor))) // && (IsNullOrEmpty(license.Vendor) || license.Vendor == vendor.Name))
                .Select(Projections.Constant(1));

            return licensesQuery;
        }

        /// <summary>
        /// The denials list query: denials joined to their licence server (inner) and to their user
        /// and user group (left, so denials without a user stay), under the alias names SortDenials
        /// orders by. The filters are those of GetByAttributes; deleted servers ('2') are always left
        /// out, disabled ones ('0') too unless includeDisabledServers.
        /// </summary>
        private IQueryOver<Denial, Denial> BuildDenialsQuery(DenialsRequest request, ISession session, List<int> deniedServersIds, bool includeDisabledServers)
        {
            Denial denialAlias = null;
            User userAlias = null;
            LicenseServer serverAlias = null;
            Group groupAlias = null;

            var query = session.QueryOver<Denial>(() => denialAlias)
                .JoinAlias(() => denialAlias.LicenseServer, () => serverAlias)
                .JoinAlias(() => denialAlias.DenialUser, () => userAlias, JoinType.LeftOuterJoin)
                .JoinAlias(() => denialAlias.DenialUserGroup, () => groupAlias, JoinType.LeftOuterJoin)
                .Where(Restrictions.Not(Restrictions.Eq(Projections.Property(() => serverAlias.Enabled), (char)SwitchState.DELETED)));

            if (!includeDisabledServers)
            {
                query.And(Restrictions.Not(Restrictions.Eq(Projections.Property(() => serverAlias.Enabled), (char)SwitchState.OFF)));
            }

            if (!request.Workstations.IsNullOrEmpty())
            {
                // Workstation patterns are OR-ed, and '*' is turned into the SQL wildcard '%', so
                // "LAB*" matches "LAB01". A pattern without '*' must match the whole name.
                var wsDisjunction = new Disjunction();
                foreach (var ws in request.Workstations)
                {
                    wsDisjunction.Add(Restrictions.Like(Projections.Property(() => denialAlias.WorkstationName), ws.Replace("*", "%")));
                }
                query.And(wsDisjunction);
            }

            if (request.StartTimeUTC != null)
            {
                // Inclusive bounds, as in GetWhereClause.
                query.And(() => denialAlias.ActionTimeUtc >= request.StartTimeUTC.Value);
            }

            if (request.EndTimeUTC != null)
            {
                query.And(() => denialAlias.ActionTimeUtc <= request.EndTimeUTC.Value);
            }

            if (request.GetTrueDenialsOnly)
            {
                // A null status is treated as a true denial, as in GetWhereClause.
                query.And(Restrictions.Or(
                    Restrictions.Eq(Projections.Property(() => denialAlias.Status), DenialStatus.TrueDenial),
                    Restrictions.IsNull(Projections.Property(() => denialAlias.Status))));
            }

            if (!request.DenialCategories.IsNullOrEmpty())
            {
                query.And(Restrictions.In(Projections.Property(() => denialAlias.DenialCategory), request.DenialCategories));
            }

            if (!string.IsNullOrWhiteSpace(request.SearchByError))
            {
                query.And(Restrictions.Like(Projections.Property(() => denialAlias.DenialErrorMsg), request.SearchByError, MatchMode.Anywhere));
            }

            // Without explicit features, denials of features hidden from statistics are removed,
            // and then the request-level server, vendor, license type and additional key filters
            // apply as exact matches.
            if (request.Features.IsNullOrEmpty())
            {
                query.And(Subqueries.NotExists(GetExistsFeaturesNotInStatisticsQuery(
                    Projections.Property(() => denialAlias.FeatureName),
                    Projections.Property(() => serverAlias.Description),
                    Projections.Property(() => denialAlias.Vendor),
                    request.ServerName).DetachedCriteria));

                if (!string.IsNullOrWhiteSpace(request.ServerName))
                {
                    query.And(() => serverAlias.Description == request.ServerName);
                }
                if (!string.IsNullOrWhiteSpace(request.Vendor))
                {
                    query.And(() => denialAlias.Vendor == request.Vendor);
                }
                if (!request.LicenseTypes.IsNullOrEmpty())
                {
                    query.And(Restrictions.In(Projections.Property(() => denialAlias.LicenseType), request.LicenseTypes));
                }
                if (!request.AdditionalKey.IsNullOrEmpty())
                {
                    query.And(Restrictions.In(Projections.Property(() => denialAlias.AdditionalKey), request.AdditionalKey));
                }
            }
            else
            {
                // Each feature entry becomes one AND group of name plus any non-blank server and
                // vendor, and the groups are OR-ed. For example, {F1, S1} and {F2} give (name=F1
                // AND server=S1) OR name=F2. The hidden-feature subquery is not applied in this
                // branch.
                var featuresDisjunction = new Disjunction();
                foreach (var feature in request.Features)
                {
                    var conjunction = new Conjunction();
                    conjunction.Add(Restrictions.Eq(Projections.Property(() => denialAlias.FeatureName), feature.Feature));
                    if (!string.IsNullOrWhiteSpace(feature.Server))
                    {
                        conjunction.Add(Restrictions.Eq(Projections.Property(() => serverAlias.Description), feature.Server));
                    }
                    if (!string.IsNullOrWhiteSpace(feature.Vendor))
                    {
                        conjunction.Add(Restrictions.Eq(Projections.Property(() => denialAlias.Vendor), feature.Vendor));
                    }
                    featuresDisjunction.Add(conjunction);
                }
                query.And(featuresDisjunction);
            }

            if (!request.UserNames.IsNullOrEmpty())
            {
                // The user and group filters go through the left-joined aliases, so denials
                // without a user or group drop out once either filter is set.
                query.And(Restrictions.In(Projections.Property(() => userAlias.UserName), request.UserNames.ToArray()));
            }

            if (!request.GroupIDS.IsNullOrEmpty())
            {
                query.And(Restrictions.In(Projections.Property(() => groupAlias.ID), request.GroupIDS.ToArray()));
            }

            if (deniedServersIds != null && deniedServersIds.Count > 0)
            {
                // Removes denials on servers in the excluded id list; a null or empty list leaves
                // every server allowed.
                query.And(Restrictions.Not(Restrictions.In(Projections.Property(() => serverAlias.ID), deniedServersIds)));
            }

            return query;
        }

        /// <summary>
        /// Counts the rows matched by BuildDenialsQuery inside a transaction that is disposed when
        /// the count is done. By default disabled servers are included.
        /// </summary>
        internal long GetTotalDenials(DenialsRequest request, List<int> deniedServersIds = null, bool includeDisabledServers = true)
        {
            long count = 0;

            using (ISession session = SessionProducer.Instance.OpenSession(_customerName, true, 120))
            {
                using (session.BeginTransaction())
                {
                    count = BuildDenialsQuery(request, session, deniedServersIds, includeDisabledServers)
                        .RowCountInt64();
                }
            }

            return count;
        }

        /// <summary>
        /// Returns the newest ActionTimeUtc for the host name and port by sorting descending and
        /// taking one row. When no denial matches, the result comes from SingleOrDefault rather
        /// than from UtcNow. If opening the session or running the query throws, the exception is
        /// swallowed and the current UTC time is returned.
        /// </summary>
        internal DateTime GetLatestDenialDatePerLMHost(LMHost _lmhost)
        {
            DateTime res = DateTime.UtcNow;

            try
            {
                using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
                {
                    res = session.QueryOver<Denial>()
                        .Where(d => d.LMHostName == _lmhost.Hostname && d.LMPortNumber == _lmhost.Port).OrderBy(d => d.ActionTimeUtc).Desc
                        .Select(d => d.ActionTimeUtc)
                        .Take(1)
                        .SingleOrDefault<DateTime>();
                }
            }
            catch (Exception)
            {
            }

            return res;
        }

        /// <summary>
        /// Treats two denials as equal when they share the server id and have the same vendor and
        /// feature name, ignoring case.
        /// </summary>
        private class DenialServerVendorFeatureComparer : IEqualityComparer<Denial>
        {
            public bool Equals(Denial x, Denial y)
            {
                return x.LicenseServer.ID == y.LicenseServer.ID
                    && string.Equals(x.Vendor, y.Vendor, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.FeatureName, y.FeatureName, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(Denial obj)
            {
                // Because << binds tighter than ^, this computes feature ^ (vendor << 1) ^
                // (serverId << 2), so the same values in different fields give different hashes.
                return obj.FeatureName.GetHashCode() ^ obj.Vendor.GetHashCode() << 1 ^ obj.LicenseServer.ID.GetHashCode() << 2;
            }
        }

        /// <summary>
        /// Serves both as a data holder and as a comparer for its own type. Unlike
        /// DenialServerVendorFeatureComparer, names and vendors are compared with case-sensitive
        /// ==.
        /// </summary>
        private class FeatureVendorServerID : IEqualityComparer<FeatureVendorServerID>
        {
            private string _name;
            private string _vendor;
            private int _parentServerId;

            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }

            public string Vendor
            {
                get { return _vendor; }
                set { _vendor = value; }
            }

            public int ParentServerID
            {
                get { return _parentServerId; }
                set { _parentServerId = value; }
            }

            public bool Equals(FeatureVendorServerID x, FeatureVendorServerID y)
            {
                return x.Name == y.Name && x.Vendor == y.Vendor && x.ParentServerID == y.ParentServerID;
            }

            public int GetHashCode(FeatureVendorServerID obj)
            {
                return obj.Name.GetHashCode() ^ obj.Vendor.GetHashCode() << 1 ^ obj.ParentServerID.GetHashCode() << 2;
            }
        }
    }
}
