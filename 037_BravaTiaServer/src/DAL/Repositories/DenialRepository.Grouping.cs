/*
 * Groups and filters license denials for charts. GroupDenials puts in-memory denial rows into
 * buckets by one chosen property and sums NumOfLicenses per bucket. FilterDenialsToShow keeps only
 * rows whose feature, vendor and server match a license selected for statistics.
 * GetDenialsBasicQuery and GetDenialsOfFeaturesInStatisticsQuery build NHibernate LINQ queries for
 * the same selection, so the filtering can run in the database instead of in memory.
 */
using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using FirebirdSql.Data.FirebirdClient;
using log4net;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Criterion;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using System.Linq.Expressions;
using System.Web.UI.WebControls;
using BravaTia.Server;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial, int?>
    {
        #region functions



        #endregion

        #region charts

        /// <summary>
        /// Each bucket's value is the total of NumOfLicenses, not the number of rows. For example,
        /// two rows for user "a" with 2 and 3 licenses give one bucket (5, "a"). An empty list
        /// gives an empty result.
        /// </summary>
        private IList<DenialsGroupBy> GroupDenials(List<GroupableDenial> denials, DenialChartRequest request)
        {
            IList<DenialsGroupBy> denialsGroupBy = new List<DenialsGroupBy>();
            // The match is case-sensitive after trimming. Any value that matches no case, such as
            // "user", falls to the default and groups by feature name. A null GroupBy throws here.
            switch (request.GroupBy.Trim())
            {
                case "User":
                    denialsGroupBy = denials.GroupBy(den => den.UserName).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Workstation":
                    denialsGroupBy = denials.GroupBy(den => den.WorkstationName).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Server":
                    denialsGroupBy = denials.GroupBy(den => den.LicenseServerDescription).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Vendor":
                    denialsGroupBy = denials.GroupBy(den => den.Vendor).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Feature":
                    denialsGroupBy = denials.GroupBy(den => den.FeatureName).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Group":
                    denialsGroupBy = denials.GroupBy(den => den.UserGroupName).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Hour":
                    // The time groupings use the UTC hour, week and month properties already
                    // computed on each GroupableDenial. Each distinct value of that property
                    // becomes its own bucket.
                    denialsGroupBy = denials.GroupBy(den => den.DenialHourDateUTC).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Week":
                    denialsGroupBy = denials.GroupBy(den => den.DenialWeekDateUTC).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "Month":
                    denialsGroupBy = denials.GroupBy(den => den.DenialMonthDateUTC).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                case "HourInDay":
                    denialsGroupBy = denials.GroupBy(den => den.DenialHourInDayUTC).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
                default:
                    denialsGroupBy = denials.GroupBy(den => den.FeatureName).Select(denialGroupBy => new DenialsGroupBy(denialGroupBy.Sum(x => x.NumOfLicenses), denialGroupBy.Key)).ToList();
                    break;
            }

            return denialsGroupBy;
        }

        /// <summary>
        /// Uses the session only to read licenses. The denials are filtered in memory after the
        /// license list is loaded.
        /// </summary>
        private List<GroupableDenial> FilterDenialsToShow(ISession session, List<GroupableDenial> denials)
        {
            //select all the features that show in statistics.
            var featuresToShow = session.Query<License>().Where(l => l.DateToUTC == null  && l.ParentServer.Enabled != (int)SwitchState.DELETED && l.ShowInStatistics == 84);
            // Keeps only name, vendor and server ID, the three fields compared with each denial
            // below.
            var vendorsQuery = featuresToShow.Select(ll => new FeatureVendorServerID
            {
                Name = ll.Name,
                Vendor = ll.Vendor,
                ParentServerID = ll.ParentServer.ID,
            });
            // Distinct removes duplicate triples. ToList runs the query once, so the Any check
            // below searches this in-memory list for every denial instead of querying again.
            var featuresInStat = vendorsQuery.Distinct().ToList();

            //for each denial - select the denials that are in features with ShowInStatistics = 84 and remove the rest.
            return denials.Where(rd => featuresInStat.Any(f => f.Name == rd.FeatureName && f.Vendor == rd.Vendor && f.ParentServerID == rd.LicenseServerID)).ToList();
        }

        /// <summary>
        /// Null or empty deniedServers means no server restriction. Otherwise only denials on the
        /// listed server IDs are kept. Servers marked DELETED are always excluded.
        /// </summary>
        public static IQueryable<Denial> GetDenialsBasicQuery(ISession session, List<int> deniedServers)
        {
            // select all the denials of enabled servers, limited to the server list when one is given.
            var denialsQuery = session.Query<Denial>().Where(d =>d.LicenseServer.Enabled != (int)SwitchState.DELETED && (deniedServers != null  && deniedServers.Count > 0 ? deniedServers.Contains(d.LicenseServer.ID): true ));

            // The identity Select returns the same query unchanged.
            return denialsQuery.Select(denial => denial);
        }

        public static IQueryable<Denial> GetDenialsOfFeaturesInStatisticsQuery(ISession session, IQueryable<Denial> denialsQuery)
        {
            // Uses the same license criteria as FilterDenialsToShow: DateToUTC is null, the parent
            // server is not DELETED, and ShowInStatistics equals 84.
            var featuresToShow = session.Query<License>().Where(l => l.DateToUTC == null && l.ParentServer.Enabled != (int)SwitchState.DELETED && l.ShowInStatistics == 84);
            // This two-source query is a join on server ID, feature name and vendor. A denial
            // matching several licenses with the same triple appears once per match, because no
            // Distinct is applied here.
            denialsQuery = from den in denialsQuery from fnis in featuresToShow where den.LicenseServer.ID == fnis.ParentServer.ID && den.FeatureName == fnis.Name && den.Vendor == fnis.Vendor select den;
            return denialsQuery;
        }

        #endregion

        #region crud



        #endregion
    }
}
