/*
 * Finds one license-usage history record for a user that ended within a time window, ran for at
 * least a minimum number of seconds, and whose license feature and vendor belong to a given
 * feature family. GetOne builds and runs the query. FindSessionsForSuspectedDoubleChargeUser only
 * forwards its arguments to GetOne in a different order.
 */
using System;
using System.Threading.Tasks;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Domain.TokenFlex;
using NHibernate;
using SeltaNo.DbCore;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
    {
        public async Task<LicenseInUseHS> GetOne(int userID, DateTime sessionTimeUTC, DateTime utcEndOfDay, TFlexFamily family, ISession session, int minSessionDurationSeconds)
        {
            License licenseAlias = null;

            // The ParentLicense join is aliased so the subquery can match the license name against
            // the family's feature names and the vendor filter can use it.
            var sql = session.QueryOver<LicenseInUseHS>().JoinAlias(hs => hs.ParentLicense, () => licenseAlias)
                             .WithSubquery.WhereProperty(() => licenseAlias.Name).In(QueryOver.Of<TFlexFamilyFeature>().Where(f => f.Family.ID == family.ID)
                             .Select(f => f.FeatureName))
                             .Where(hs => hs.LicenseUser == new User { ID = userID })
                             .Where(hs => hs.EndTime >= sessionTimeUTC && hs.EndTime <= utcEndOfDay || hs.EndTime == null && 
                                                                          hs.EndTimeCandidate >= sessionTimeUTC && hs.EndTimeCandidate <= utcEndOfDay)
                             .Where(Restrictions.GeProperty(DateProjections.DateDiff("second", Projections.Property("StartTime"), 
                                Projections.SqlFunction("COALESCE", NHibernateUtil.DateTime, Projections.Property("EndTime"), Projections.Property("EndTimeCandidate"), Projections.Constant(DateTime.UtcNow)), SessionProducer.Instance.DBType), Projections.Constant(minSessionDurationSeconds)))
                             .Where(() => licenseAlias.Vendor == family.Vendor)
                             .Take(1).SingleOrDefaultAsync();

            return await sql;
        }

        public Task<LicenseInUseHS> FindSessionsForSuspectedDoubleChargeUser(ISession session, int userID, TFlexFamily family, DateTime sessionTimeUTC, DateTime utcEndOfDay, int minSessionDurationSeconds)
        {
            return GetOne(userID, sessionTimeUTC, utcEndOfDay, family, session, minSessionDurationSeconds);
        }

        private enum LicenseActivityRequestType
        {
            Count = 0,
            CountDurationByGroup = 1,
            Duration = 2,
            DurationByGroup = 3,
            Normal = 4
        }
    }
}
