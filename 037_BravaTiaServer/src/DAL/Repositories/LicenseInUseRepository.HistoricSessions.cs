/*
 * Runs one NHibernate QueryOver that returns historic license-use sessions overlapping a UTC time
 * window. The sessions are narrowed by optional user, group, project, workstation, license-type
 * and additional-key filters and by a list of feature specs. GetHistoricSessions joins each
 * history row to its license and that license's server, drops servers marked deleted, and passes
 * the select list to sessionFields. sessionFields projects columns under LicenseSession property
 * names, and AliasToBean turns each result row into a LicenseSession before the session is
 * disposed.
 */
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;
using NHibernate.SqlCommand;
using NHibernate.Transform;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Filters that are null or empty add no restriction, but features is iterated directly, so
        /// it must not be null, and its specs are combined with OR as the final restriction.
        /// </summary>
        internal IList<LicenseSession> GetHistoricSessions(DateTime startTimeUTC,
            DateTime endTimeUTC, List<FeatureVendorServer> features, List<User> users,
            List<Group> groups, List<Project> projects, List<string> workstations,
            List<string> excludedWorkstations, List<LicenseTypes> licenseTypes = null, List<string> additionalKey = null,
            IList<User> reservedUsers = null)
        {
            IList<LicenseSession> historicSessions = null;
            LicenseInUseHS licenseInUseHSAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            ProjectUsage projUsageAlias = null;

            using (var session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, null))
            using (var transaction = session.BeginTransaction())
            {
                // The joins resolve through the alias variables' names, which must match the
                // locals in sessionFields.
                var query = session.QueryOver(() => licenseInUseHSAlias)
                    .JoinAlias(() => licenseInUseHSAlias.ParentLicense, () => licenseAlias);

                if (projects != null && projects.Count > 0)
                {
                    // Left outer join so sessions with no project usage rows stay possible; the
                    // project filter below then restricts on the joined project ID. The alias is
                    // only joined when projects are given, so sessionFields receives an unjoined
                    // alias otherwise (it does not project it).
                    query.JoinAlias(() => licenseInUseHSAlias.UsedProjects, () => projUsageAlias,
                                        JoinType.LeftOuterJoin);
                }

                // The server join is an inner join, so a history row appears only when its license
                // has a server that is not marked deleted.
                query.JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                     .Where(() => serverAlias.Enabled != (int)SwitchState.DELETED)
                    ;

                LicenseSession ls = null;
                // This keeps sessions whose interval overlaps the window; for example, a session
                // from 09:00 to 11:00 matches a 10:00–12:00 window because 09:00 <= 12:00 and
                // 11:00 >= 10:00.
                var query2 = query.SelectList(l => sessionFields(l, projUsageAlias))
                    .Where(l => l.StartTime <= endTimeUTC && l.EndTime >= startTimeUTC);

                if (users != null && users.Count > 0)
                    query2.WhereRestrictionOn(l => l.LicenseUser).IsIn(users);
                // Reserved users are removed with NOT IN, even when they also appear in users.
                if (!reservedUsers.IsNullOrEmpty())
                    query2.WhereRestrictionOn(l => l.LicenseUser).Not.IsIn(reservedUsers.ToList());
                if (groups != null && groups.Count > 0)
                    query2.WhereRestrictionOn(l => l.LicenseGroup).IsIn(groups);
                if (projects != null && projects.Count > 0)
                    query2.WhereRestrictionOn(() => projUsageAlias.Project.ID)
                          .IsIn(projects.Select(p => p.ID).ToArray());
                if (!workstations.IsNullOrEmpty())
                {
                    Disjunction disj = new Disjunction();
                    foreach (var w in workstations)
                    {
                        // A "*" wildcard becomes SQL LIKE's "%", so "LAB-*" matches "LAB-01" and
                        // "LAB-XYZ".
                        string rep = w.Replace("*", "%");
                        disj.Add(() => licenseInUseHSAlias.Workstation.IsLike(rep));
                    }
                    // The included patterns are ORed, so matching any single pattern is enough.
                    query2.Where(disj);
                }

                if (!excludedWorkstations.IsNullOrEmpty())
                {
                    // The excluded patterns are ANDed as NOT LIKE, so a workstation matching any
                    // one of them is dropped.
                    Conjunction disj = new Conjunction();
                    foreach (var w in excludedWorkstations)
                    {
                        string rep = w.Replace("*", "%");
                        disj.Add(() => !licenseInUseHSAlias.Workstation.IsLike(rep));
                    }
                    query2.Where(disj);
                }

                if (licenseTypes != null && licenseTypes.Count > 0)
                    query2.WhereRestrictionOn(l => l.ParentLicense.LicenseType).IsIn(licenseTypes);
                if (additionalKey != null && additionalKey.Count > 0)
                    query2.WhereRestrictionOn(l => l.ParentLicense.AdditionalKey).IsIn(additionalKey);

                Disjunction disjFeatures = new Disjunction();

                // Each feature spec becomes an AND group of its set fields, and the groups are
                // ORed. For example, {Feature "X", Version "AllVersions", Vendor "V"} gives Name =
                // 'X' AND Vendor = 'V'.
                foreach (var feature in features)
                {
                    Conjunction conj = new Conjunction();
                    conj.Add(() => licenseAlias.Name == feature.Feature);

                    // "AllVersions" adds no version restriction at all. A null or empty version
                    // matches only licenses whose stored version is null or empty.
                    if (feature.Version != "AllVersions")
                    {
                        if (!string.IsNullOrEmpty(feature.Version))
                            conj.Add(() => licenseAlias.Version == feature.Version);
                        else
                            conj.Add(() => licenseAlias.Version == null
                                || licenseAlias.Version == string.Empty);
                    }

                    if (!string.IsNullOrEmpty(feature.Vendor))
                        conj.Add(() => licenseAlias.Vendor == feature.Vendor);
                    if (!string.IsNullOrEmpty(feature.Server))
                        conj.Add(() => serverAlias.Description == feature.Server);
                    // Both sides are cast to int? so the nullable enum on the feature compares
                    // with the license's type column.
                    if (feature.LicenseType != null)
                        conj.Add(() => (int?)licenseAlias.LicenseType == (int?)feature.LicenseType);
                    if (!string.IsNullOrWhiteSpace(feature.AdditionalKey))
                        conj.Add(() => licenseAlias.AdditionalKey == feature.AdditionalKey);

                    disjFeatures.Add(conj);
                }

                // AliasToBean fills each LicenseSession by matching the projection aliases from
                // sessionFields to property names.
                historicSessions = query2.Where(disjFeatures)
                    .TransformUsing(Transformers.AliasToBean<LicenseSession>())
                    .List<LicenseSession>();
            }
            return historicSessions;
        }

        /// <summary>
        /// The LicenseSession fields of a session query over licenseInUseHSAlias joined to
        /// licenseAlias and serverAlias (the alias names the caller uses); the projected aliases are
        /// LicenseSession property names, for AliasToBean. projUsageAlias is joined only when the
        /// caller filters by project and is not projected.
        /// </summary>
        private static NHibernate.Criterion.Lambda.QueryOverProjectionBuilder<LicenseInUseHS> sessionFields(NHibernate.Criterion.Lambda.QueryOverProjectionBuilder<LicenseInUseHS> list, ProjectUsage projUsageAlias)
        {
            // These locals are never assigned, and only their names matter. They must equal the
            // caller's alias names, or the projected properties will not resolve to the joined
            // tables.
            LicenseInUseHS licenseInUseHSAlias = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            LicenseSession licenseSession = null;

            // The select order does not matter to AliasToBean, because each column is placed by
            // its alias name rather than by its position.
            return list
                .Select(() => licenseInUseHSAlias.Workstation).WithAlias(() => licenseSession.Workstation)
                .Select(() => licenseInUseHSAlias.StartTime).WithAlias(() => licenseSession.StartTime)
                .Select(() => licenseInUseHSAlias.EndTime).WithAlias(() => licenseSession.EndTime)
                .Select(() => licenseInUseHSAlias.NumOfLicenses).WithAlias(() => licenseSession.NumOfLicenses)
                .Select(() => licenseAlias.Name).WithAlias(() => licenseSession.License)
                .Select(() => licenseAlias.Version).WithAlias(() => licenseSession.LicenseVersion)
                .Select(() => licenseAlias.Vendor).WithAlias(() => licenseSession.Vendor)
                .Select(() => licenseAlias.LicenseType).WithAlias(() => licenseSession.LicenseType)
                .Select(() => licenseAlias.AdditionalKey).WithAlias(() => licenseSession.AdditionalKey)
                .Select(() => serverAlias.Description).WithAlias(() => licenseSession.Server)
                .Select(() => serverAlias.ID).WithAlias(() => licenseSession.ServerID)
                .Select(() => licenseAlias.ID).WithAlias(() => licenseSession.LicenseID)
                .Select(() => licenseInUseHSAlias.LicenseUser).WithAlias(() => licenseSession.LicenseUser)
                .Select(() => licenseInUseHSAlias.LicenseGroup).WithAlias(() => licenseSession.LicenseGroup);
        }
    }
}
