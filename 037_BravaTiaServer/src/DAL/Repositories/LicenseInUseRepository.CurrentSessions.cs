/*
 * Runs one NHibernate QueryOver query that returns the license sessions still open (EndTime null)
 * overlapping a UTC time window, projected into LicenseSession objects. Optional lists narrow the
 * rows by user, group, project, license type, additional key and workstation pattern, and a null
 * or empty list adds no restriction. The features list becomes an OR of per-feature AND
 * conditions, so a row must match at least one feature. Each call opens its own session and
 * transaction for CustomerName and returns the projected list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NHibernate;
using BravaTia.Server.DAL.Domain;
using NHibernate.Criterion;
using NHibernate.Transform;
using BravaTia.Server.VO;
using FluentNHibernate.Utils;
using BravaTia.Shared.Public.Enums;
using SeltaNo.Shared;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        /// <summary>
        /// Builds the query in stages on one queryOver: joins first, then projection, then the
        /// time-window, user, group, project, type, key, workstation and feature restrictions, all
        /// ANDed together before the single List call.
        /// </summary>
        internal IList<LicenseSession> GetCurrentSessions(DateTime startTimeUTC,
            DateTime endTimeUTC,
            List<FeatureVendorServer> features,
            List<User> users,
            List<Group> groups,
            List<Project> projects,
            List<string> workstations,
            List<string> excludedWorkstations,
            List<LicenseTypes> licenseTypes = null,
            List<string> additionalKey = null,
            IList<User> reservedUsers = null) 
        {
            IList<LicenseSession> results = null;

            // These alias locals stay null and are only referenced inside lambda expressions,
            // where QueryOver uses them to name joined entities and projection targets.
            LicenseSession licenseSession = null;
            License licenseAlias = null;
            LicenseServer serverAlias = null;
            LicenseInUseHS licenseInUseAlias = null;
            ProjectUsage projUsageAlias = null;

            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName))
            using (session.BeginTransaction())
            {
                var queryOver = session.QueryOver(() => licenseInUseAlias)
                    .JoinAlias(() => licenseInUseAlias.ParentLicense, () => licenseAlias);
                // The project join is added only when filtering by project, because the
                // restriction on projUsageAlias further down needs this alias bound; as an inner
                // join it can yield one row per matching project usage.
                if (projects != null && projects.Count > 0)
                {
                    queryOver.JoinAlias(() => licenseInUseAlias.UsedProjects, () => projUsageAlias, NHibernate.SqlCommand.JoinType.InnerJoin);
                }

                // Only servers whose Enabled flag is ON contribute sessions.
                queryOver.JoinAlias(() => licenseAlias.ParentServer, () => serverAlias)
                    .Where(() => serverAlias.Enabled == (char)SwitchState.ON);

                // Each WithAlias name must equal a LicenseSession property, since the AliasToBean
                // transformer at the end fills the objects by those names.
                licenseSession = null;
                queryOver.SelectList(fop => fop
                    .Select(() => licenseInUseAlias.Workstation).WithAlias(() => licenseSession.Workstation)
                    .Select(() => licenseInUseAlias.StartTime).WithAlias(() => licenseSession.StartTime)
                    .Select(() => licenseInUseAlias.EndTime).WithAlias(() => licenseSession.EndTime)
                    .Select(() => licenseInUseAlias.NumOfLicenses).WithAlias(() => licenseSession.NumOfLicenses)
                    .Select(() => licenseAlias.Name).WithAlias(() => licenseSession.License)
                    .Select(() => licenseAlias.Version).WithAlias(() => licenseSession.LicenseVersion)
                    .Select(() => licenseAlias.Vendor).WithAlias(() => licenseSession.Vendor)
                    .Select(() => licenseAlias.LicenseType).WithAlias(() => licenseSession.LicenseType)
                    .Select(() => licenseAlias.AdditionalKey).WithAlias(() => licenseSession.AdditionalKey)
                    .Select(() => serverAlias.Description).WithAlias(() => licenseSession.Server)
                    .Select(() => serverAlias.ID).WithAlias(() => licenseSession.ServerID)
                    .Select(() => licenseAlias.ID).WithAlias(() => licenseSession.LicenseID)
                    .Select(() => licenseInUseAlias.LicenseUser).WithAlias(() => licenseSession.LicenseUser)
                    .Select(() => licenseInUseAlias.LicenseGroup).WithAlias(() => licenseSession.LicenseGroup)

                    .Select(() => licenseAlias.ID).WithAlias(() => licenseSession.LicenseID)
                    );

                // Keeps open sessions overlapping the window: for 08:00–09:00, a session started
                // at 07:30 with EndTimeCandidate null passes, while one with EndTimeCandidate
                // 07:50 is dropped.
                queryOver.Where(l =>
                    l.StartTime <= endTimeUTC)
                    .Where(l =>
                        l.EndTimeCandidate == null ||
                            l.EndTimeCandidate >= startTimeUTC)
                    .Where(l =>
                        l.EndTime == null);

                if (users != null && users.Count > 0)
                {
                    queryOver.WhereRestrictionOn(l => l.LicenseUser).IsIn(users);
                }
                // Reserved users are removed even when they also appear in users, because both
                // restrictions are ANDed.
                if (!reservedUsers.IsNullOrEmpty())
                {
                    queryOver.WhereRestrictionOn(l => l.LicenseUser).Not.IsIn(reservedUsers.ToList());
                }

                if (groups != null && groups.Count > 0)
                {
                    queryOver.WhereRestrictionOn(l => l.LicenseGroup).IsIn(groups);
                }
                if (projects != null && projects.Count > 0)
                {
                    // Projects are matched by ID through the joined usage rows, not by entity.
                    queryOver.WhereRestrictionOn(() => projUsageAlias.Project.ID).IsIn(projects.Select(p => p.ID).ToArray());
                }

                if (licenseTypes != null && licenseTypes.Count > 0)
                {
                    queryOver.WhereRestrictionOn(l => l.ParentLicense.LicenseType).IsIn(licenseTypes);
                }
                if (additionalKey != null && additionalKey.Count > 0)
                {
                    queryOver.WhereRestrictionOn(l => l.ParentLicense.AdditionalKey).IsIn(additionalKey);
                }

                if (workstations != null && workstations.Count > 0)
                {
                    // Include patterns are ORed, so a workstation matching any one of them passes;
                    // for example "lab-*" becomes the LIKE pattern "lab-%" and matches "lab-07".
                    var disjunction = new Disjunction();
                    foreach (string include in workstations)
                    {
                        // replacing the * with sql % wild card on hostname
                        var rep = include.Replace("*", "%");

                        // The lambda captures the per-iteration local rep, so each LIKE gets its
                        // own pattern.
                        disjunction.Add(() => licenseInUseAlias.Workstation.IsLike(rep));
                    }
                    queryOver.Where(disjunction);
                }

                if (excludedWorkstations != null && excludedWorkstations.Count > 0)
                {
                    // Exclude patterns are ANDed as NOT LIKE, so a workstation is kept only if it
                    // misses every pattern.
                    var conjunction = new Conjunction();
                    foreach (string include in excludedWorkstations)
                    {
                        // replacing the * with sql % wild card on hostname
                        var rep = include.Replace("*", "%");

                        conjunction.Add(() => !licenseInUseAlias.Workstation.IsLike(rep));
                    }
                    queryOver.Where(conjunction);
                }

                Disjunction disjunctLicenseList = new Disjunction();



                // Each feature contributes one AND group of name plus whichever optional fields it
                // sets, and these groups are ORed in disjunctLicenseList.
                foreach (var feature in features)
                {
                    var conjunctLicense = new Conjunction();

                    conjunctLicense.Add(() => licenseAlias.Name == feature.Feature);
                    // The literal "AllVersions" skips the version check entirely; an empty or null
                    // version instead matches only licenses whose version is null or empty.
                    if (feature.Version != "AllVersions")
                    {
                        if (!string.IsNullOrEmpty(feature.Version))
                        {
                            conjunctLicense.Add(() => licenseAlias.Version == feature.Version);
                        }
                        else
                        {
                            conjunctLicense.Add(() => licenseAlias.Version == null || licenseAlias.Version == string.Empty);
                        }
                    }
                    // An empty vendor or server leaves that field unconstrained for this feature.
                    if (!string.IsNullOrEmpty(feature.Vendor))
                    {
                        conjunctLicense.Add(() => licenseAlias.Vendor == feature.Vendor);
                    }
                    if (!string.IsNullOrEmpty(feature.Server))
                    {
                        conjunctLicense.Add(() => serverAlias.Description == feature.Server);
                    }

                    // LicenseType is only compared when the feature sets it, so a null type
                    // matches licenses of any type.
                    if (feature.LicenseType != null)
                    {
                        conjunctLicense.Add(() => licenseAlias.LicenseType == feature.LicenseType);
                    }

                    // Unlike vendor and server, a whitespace-only AdditionalKey is also treated as
                    // unset.
                    if (!string.IsNullOrWhiteSpace(feature.AdditionalKey))
                    {
                        conjunctLicense.Add(() => licenseAlias.AdditionalKey == feature.AdditionalKey);
                    }

                    disjunctLicenseList.Add(conjunctLicense);
                }
                // The feature disjunction is the last restriction added; the transformer then
                // builds LicenseSession objects from the projected columns.
                results = queryOver.Where(disjunctLicenseList).TransformUsing(Transformers.AliasToBean<LicenseSession>()).List<LicenseSession>();
            }
            // Results stays null only if the query throws before assignment, in which case the
            // exception propagates instead.
            return results;
        }
    }
}
