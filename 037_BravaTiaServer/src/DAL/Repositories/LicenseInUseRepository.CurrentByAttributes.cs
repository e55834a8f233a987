/*
 * Queries license usage history rows (LicenseInUseHS) through NHibernate to find open usage
 * sessions and to build a per-user audit report. An open usage here is one whose EndTime and
 * EndTimeCandidate are both null. The lookups differ in which attributes they match, whether a
 * workstation name also matches names that extend it after a dot, and whether they open their own
 * session or use the caller's. The audit report nests correlated subqueries, counts distinct
 * users, then passes the same query to SortResult for ordering before optional paging and a
 * projection into UserAuditDetails.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.Transform;
using BravaTia.Server.DAL.Cache;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        public IList<UserAuditDetails> GenerateAuditUserDetailsReport1(LicenseAuditRequest request, out int total, List<int> deniedServersIds)
        {
            // A null request fails here, before any session is opened.
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            // These aliases are always null and are only read inside lambdas; QueryOver takes the
            // variable names as SQL aliases, so SortResult declares copies with the same names.
            UserAuditDetails auditDetailsAlias = null;
            LicenseInUseHS mainAlias = null;
            User mainUserAlias = null;
            License mainLicenseAlias = null;
            LicenseServer mainLicenseServerAlias = null;

            var groupByAliasProjection = Projections.Property<LicenseInUseHS>(_ => mainAlias.LicenseUser.ID);
            var groupByMaxIdProjection = Projections.Property<LicenseInUseHS>(_ => mainAlias.ID);
            var groupByStartTimeProjection = Projections.Property<LicenseInUseHS>(_ => mainAlias.StartTime);

            LicenseInUseHS latestAlias = null;

            var latestGroupByAliasProjection = Projections.Group<LicenseInUseHS>(_ => latestAlias.LicenseUser.ID);
            var latestStartTimeProjection = Projections.Property<LicenseInUseHS>(_ => latestAlias.StartTime);
            var latestEndTimeProjection = Projections.Property<LicenseInUseHS>(_ => latestAlias.EndTime);
            var latestStartTimeMaxProjection = Projections.Max<LicenseInUseHS>(_ => latestAlias.StartTime);

            LicenseInUseHS groupByUserAlias = null;

            // Innermost subquery: a usage overlaps the request window when it starts at or before
            // EndTimeUTC and ends at or after StartTimeUTC. With a 10:00–12:00 window, 11:30–13:00
            // qualifies and 12:30–14:00 does not. A still-open usage has a null EndTime, so the
            // SQL comparison never holds for it. It is correlated to groupByUserAlias by user ID
            // and compares the latest start time with that row's StartTime.
            var maxStartTimeIdSubQuery = QueryOver.Of<LicenseInUseHS>(() => latestAlias)
                .Where(Restrictions.Le(latestStartTimeProjection, request.EndTimeUTC))
                .And(Restrictions.Ge(latestEndTimeProjection, request.StartTimeUTC))
                .And(Restrictions.EqProperty(latestGroupByAliasProjection, Projections.Group<LicenseInUseHS>(_ => groupByUserAlias.LicenseUser.ID)))
                .And(Restrictions.EqProperty(latestStartTimeMaxProjection, Projections.Property<LicenseInUseHS>(_ => groupByUserAlias.StartTime)))
                .Select(latestGroupByAliasProjection);

            // Middle subquery, correlated to the outer mainAlias row: the outer row's ID must
            // equal the highest ID in its user's group, and the inner overlap subquery must find a
            // match.
            var subqueryGetUniqueIds = QueryOver.Of<LicenseInUseHS>(() => groupByUserAlias)
                .Where(Restrictions.EqProperty(groupByMaxIdProjection, Projections.Max<LicenseInUseHS>(_ => groupByUserAlias.ID)))
                .And(Restrictions.EqProperty(groupByAliasProjection, Projections.Group<LicenseInUseHS>(_ => groupByUserAlias.LicenseUser.ID)))
                .WithSubquery.WhereExists(maxStartTimeIdSubQuery)
                .Select(Projections.Group<LicenseInUseHS>(_ => groupByUserAlias.LicenseUser.ID));

            IList<UserAuditDetails> results = null;
            // The session and transaction only scope reads; List materializes the rows before both
            // are disposed.
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
            {
                using (session.BeginTransaction())
                {
                    var query = session.QueryOver(() => mainAlias)
                                         .WithSubquery.WhereExists(subqueryGetUniqueIds)
                                         .JoinQueryOver(() => mainAlias.LicenseUser, () => mainUserAlias)
                                         .JoinAlias(() => mainAlias.ParentLicense, () => mainLicenseAlias)
                                         .JoinAlias(() => mainAlias.ParentLicense.ParentServer, () => mainLicenseServerAlias)
                                         .Fetch(o => o.LicenseUser).Eager;

                    // The count runs immediately through FutureValue().Value, before SortResult
                    // and Skip/Take touch the query, so total covers every matching user rather
                    // than only the returned page. SelectList later replaces this projection.
                    total = query.Select(Projections.CountDistinct(Projections.Property(() => mainAlias.LicenseUser).PropertyName))
                                 .FutureValue<int>().Value;

                    // With no Paging, the results are neither ordered nor limited.
                    if (request.Paging != null)
                    {
                        this.SortResult(query, request.Paging);

                        // Either value set to -1 turns paging off. For example, StartRecord 20
                        // with NumOfRecord 10 returns records 21 to 30 of the sorted result.
                        if (request.Paging.StartRecord != -1 && request.Paging.NumOfRecord != -1)
                        {
                            query.Skip(request.Paging.StartRecord).Take(request.Paging.NumOfRecord);
                        }
                    }

                    // AliasToBean fills UserAuditDetails by matching alias names to property
                    // names, so each WithAlias must name an existing property on that type.
                    results = query
                        .SelectList(
                            list =>
                            list.Select(() => mainUserAlias.ID).WithAlias(() => auditDetailsAlias.UserID)
                                .Select(() => mainUserAlias.UserName).WithAlias(() => auditDetailsAlias.UserName)
                                .Select(() => mainUserAlias.FirstName).WithAlias(() => auditDetailsAlias.FirstName)
                                .Select(() => mainUserAlias.LastName).WithAlias(() => auditDetailsAlias.LastName)
                                .Select(() => mainAlias.StartTime).WithAlias(() => auditDetailsAlias.StartTimeUTC)
                                .Select(() => mainAlias.EndTime).WithAlias(() => auditDetailsAlias.EndTimeUTC)
                                .Select(() => mainLicenseAlias.Name).WithAlias(() => auditDetailsAlias.FeatureName)
                                .Select(() => mainLicenseAlias.Vendor).WithAlias(() => auditDetailsAlias.VendorName)
                                .Select(() => mainLicenseServerAlias.Description).WithAlias(() => auditDetailsAlias.ServerName)).TransformUsing(Transformers.AliasToBean<UserAuditDetails>()).List<UserAuditDetails>();
                }
            }

            return results;
        }

        /// <summary>
        /// Adds ORDER BY clauses to the caller's query in place; the caller keeps using the same
        /// query object afterwards.
        /// </summary>
        private void SortResult(IQueryOver<LicenseInUseHS, User> query, PagingData pagingData)
        {
            // These names must match the aliases the query was built with, because QueryOver
            // resolves the orderings by alias name.
            User mainUserAlias = null;
            License mainLicenseAlias = null;
            LicenseInUseHS mainAlias = null;
            LicenseServer mainLicenseServerAlias = null;

            // 1 means ascending and 2 means descending. One direction applies to every sort key.
            int sortDirection = 1;

            var sort = pagingData.Sort;

            // A null or blank Direction keeps the ascending default. Any other text except "asc"
            // (trimmed, case-insensitive) gives descending, so "DESC" or "down" both sort
            // descending.
            if (pagingData.Direction != null && pagingData.Direction.Trim() != string.Empty)
            {
                if (pagingData.Direction.Trim().ToLower() == "asc")
                {
                    sortDirection = 1;
                }
                else
                {
                    sortDirection = 2;
                }
            }

            // Keys are added in list order, so earlier keys take precedence, and unrecognized keys
            // are skipped. For example, Sort ["lastname", "firstname"] with Direction "desc"
            // orders by LastName descending, then FirstName descending.
            if (sort != null)
            {
                foreach (string s in sort)
                {
                    switch (s.Trim().ToLower())
                    {
                        case "username":

                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainUserAlias.UserName).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainUserAlias.UserName).Desc();
                            }

                            break;
                        case "firstname":

                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainUserAlias.FirstName).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainUserAlias.FirstName).Desc();
                            }

                            break;
                        case "lastname":

                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainUserAlias.LastName).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainUserAlias.LastName).Desc();
                            }

                            break;
                        case "feature_name":
                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainLicenseAlias.Name).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainLicenseAlias.Name).Desc();
                            }

                            break;
                        case "server_name":

                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainLicenseServerAlias.Description).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainLicenseServerAlias.Description).Desc();
                            }

                            break;
                        case "vendor":
                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainLicenseAlias.Vendor).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainLicenseAlias.Vendor).Desc();
                            }

                            break;
                        case "start_time":
                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainAlias.StartTime).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainAlias.StartTime).Desc();
                            }

                            break;
                        case "end_time":

                            if (sortDirection == 1)
                            {
                                query.OrderBy(() => mainAlias.EndTime).Asc();
                            }
                            else
                            {
                                query.OrderBy(() => mainAlias.EndTime).Desc();
                            }

                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the caller's session to report whether an open usage exists that matches inUse on
        /// all listed attributes.
        /// </summary>
        internal bool CurrentUnmanagedExists(LicenseInUseHS inUse, ISession session)
        {
            // A workstation matches when it is equal, or when it starts with inUse.Workstation
            // followed by a dot. So "pc1" matches "pc1" and "pc1.corp", but not "pc10". The query
            // only counts rows; no entity is loaded.
            return session.Query<LicenseInUseHS>().Fetch(hs => hs.ParentLicense).Where(usage =>
                usage.EndTime == null
                && usage.EndTimeCandidate == null
                && usage.Borrowed == inUse.Borrowed
                && usage.LicenseUser.ID == inUse.LicenseUser.ID
                && (usage.Workstation == inUse.Workstation || usage.Workstation.StartsWith(inUse.Workstation + "."))
                && usage.ParentLicense.ID == inUse.ParentLicense.ID
                && usage.LmStartTime == inUse.LmStartTime
                && usage.StartTime == inUse.StartTime
                && usage.NumOfLicenses == inUse.NumOfLicenses
                && usage.Handle == inUse.Handle
                && usage.CreationSource == inUse.CreationSource
            ).Count() > 0;
        }

        /// <summary>
        /// Opens its own session and returns a projected header for the open usage on an enabled
        /// server that matches server description, vendor, feature, user, workstation and handle.
        /// </summary>
        public CurrentSessionHeader GetCurrentByAttributes1(string serverName, string vendor, string featureName, string userName, string workstation, int handle)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
            {
                using (session.BeginTransaction())
                {
                    // The user is looked up by name through the cache. It must be found, because
                    // user.ID is read while the query is built.
                    var cache = UserHeaderCache.Create(session, CustomerName);

                    var user = cache.Get(userName);

                    // SingleOrDefault returns null when nothing matches and throws when more than
                    // one open usage matches. The nullable IDs are unwrapped with .Value in the
                    // projection.
                    return session.Query<LicenseInUseHS>().Fetch(hs => hs.ParentLicense)
                                                .Where(usage =>
                                                       usage.EndTime == null
                                                    && usage.EndTimeCandidate == null
                                                    && usage.LicenseUser.ID == user.ID
                                                    && (usage.Workstation == workstation || usage.Workstation.StartsWith(workstation + "."))
                                                    && usage.ParentLicense.Name == featureName
                                                    && usage.ParentLicense.Vendor == vendor
                                                    && usage.ParentLicense.ParentServer.Enabled == (int)SwitchState.ON
                                                    && usage.ParentLicense.ParentServer.Description == serverName
                                                    && usage.Handle == handle
                                                )
                                                .Select(usage => new CurrentSessionHeader()
                                                {
                                                    CurrentIdleTime = usage.CurrentIdleTime,
                                                    IdleTime = usage.IdleTime,
                                                    LicenseID = usage.ParentLicense.ID,
                                                    LicenseName = usage.ParentLicense.Name,
                                                    LicenseType = usage.ParentLicense.LicenseType,
                                                    LicenseUserID = usage.LicenseUser.ID.Value,
                                                    LmType = usage.ParentLicense.ParentServer.LmType,
                                                    PackageID = usage.ParentLicense.PackageID,
                                                    ServerID = usage.ParentLicense.ParentServer.ID,
                                                    SessionID = usage.ID.Value,
                                                    StartTime = usage.StartTime,
                                                    Vendor = usage.ParentLicense.Vendor,
                                                    Workstation = usage.Workstation,
                                                    FeatureDupGroup = usage.ParentLicense.DupGroup ,
                                                    ServerDescription = usage.ParentLicense.ParentServer.Description,
                                                    Version = usage.ParentLicense.Version,
                                                    Handle = usage.Handle,
                                                }).SingleOrDefault();
                }
            }
        }

        /// <summary>
        /// Opens its own session without a transaction and delegates to the overload below. The
        /// session is disposed only after the entity has been loaded.
        /// </summary>
        public LicenseInUseHS GetCurrentByAttributes(LicenseHeader license, UserHeader user, DateTime? dateUTC, string workstation)
        {
            LicenseInUseHS currentLicense = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                currentLicense = GetCurrentByAttributes(license, user, dateUTC, workstation, session);
            }

            return currentLicense;
        }

        private LicenseInUseHS GetCurrentByAttributes(LicenseHeader license, UserHeader user, DateTime? dateUTC, string workstation, ISession session)
        {
            LicenseInUseHS currentItem = null;

            // Unlike the other lookups, the workstation must match exactly; dotted extensions of
            // the name are not accepted.
            var query = session.QueryOver<LicenseInUseHS>()
                               .Where(l => l.ParentLicense.ID == license.ID)
                               .And(l => l.LicenseUser.ID == user.ID)
                               .And(l => l.Workstation == workstation)
                               .And(l => l.EndTime == null)
                               .And(l => l.EndTimeCandidate == null);
            // A null dateUTC leaves LmStartTime unfiltered. Otherwise the usage's license-manager
            // start time must equal it.
            if (dateUTC.HasValue)
            {
                query.And(l => l.LmStartTime == dateUTC);
            }

            // Ordering by ID ascending means the row with the lowest ID is returned when several
            // open usages match.
            IList<LicenseInUseHS> currentLicenses = query.OrderBy(l => l.ID).Asc.List();

            if (currentLicenses != null)
            {
                currentItem = currentLicenses.FirstOrDefault();
            }

            return currentItem;
        }

        /// <summary>
        /// Uses the caller's session to list every open usage of the given user for any of
        /// FeatureNames, on the workstation or a dot-extended name of it.
        /// </summary>
        public IList<LicenseInUseHS> GetCurrentByAttributes2(ISession session, List<string> FeatureNames, User user, string workstation , DateTime? startTimeUTC = null)
        {
            License licenseAlias = null;
            LicenseInUseHS licenseInUseAlias = null;
            var queryOver = session.QueryOver(() => licenseInUseAlias)
                                          .JoinAlias(() => licenseInUseAlias.ParentLicense, () => licenseAlias);
            queryOver.Where(l => l.EndTime == null);
            queryOver.Where(l => l.EndTimeCandidate == null);
            // This filters on StartTime, not on LmStartTime as the private overload does; a null
            // argument skips the filter.
            if (startTimeUTC != null)
            {
                queryOver.Where(x=>x.StartTime == startTimeUTC) ;
            }

            // Separate Where calls combine with AND. The user is compared as an entity, and the
            // feature name must be one of FeatureNames through the joined license alias.
            queryOver.Where(l=> l.LicenseUser == user).WhereRestrictionOn(() => licenseAlias.Name).IsIn(FeatureNames);
            // The workstation matches either exactly or through LIKE on workstation + ".%", which
            // is the same dotted-extension rule the LINQ queries express with StartsWith.
            Disjunction disjunction = new Disjunction();
            disjunction.Add(() => licenseInUseAlias.Workstation == workstation);
            disjunction.Add(Restrictions.On(() => licenseInUseAlias.Workstation).IsLike(workstation + ".%"));
                queryOver.Where(disjunction);
           return queryOver.List();
        }

    }
}
