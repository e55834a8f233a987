/*
 * Counts license denials per feature name over two consecutive time windows and merges them into
 * one row per feature. GetRecentLicensesDenials loads the statistic-tracked, still-current
 * licenses once. It then calls GetRecentLicensesDenialsQueryResult twice with the same session and
 * filters: once from StartTimeUTC up to RecentStartTimeUTC, and once from RecentStartTimeUTC
 * onward. The earlier window fills NumberOfDenials and the later window fills
 * NumberOfRecentDenials.
 */
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace BravaTia.Server.DAL.Repositories
{
    public partial class DenialRepository : RepositoryBase<Denial, int?>
    {
		public IList<RecentLicensesDenialsResponse> GetRecentLicensesDenials(RecentLicensesDenialsRequest request, IList<int> deniedServersIds)
        {
			Dictionary<string, RecentLicensesDenialsResponse> featuresDenials = new Dictionary<string, RecentLicensesDenialsResponse>();

			using (ISession session = SessionProducer.Instance.OpenSession(_customerName))
            {
				// Only licenses flagged for statistics and with no end date qualify; their name,
				// vendor and parent server triples decide which denials are counted.
				var FeatureVendorServerID = session.Query<License>().Where(ll => ll.ShowInStatistics == 'T' && ll.DateToUTC == null).Select(ll => new FeatureVendorServerID { Name = ll.Name, Vendor = ll.Vendor, ParentServerID = ll.ParentServer.ID }).Distinct().ToList();

				IEnumerable<RecentLicensesDenialsResponse> resultFirst = GetRecentLicensesDenialsQueryResult(request, session, request.StartTimeUTC, request.RecentStartTimeUTC, deniedServersIds, FeatureVendorServerID);
				// A null end bound leaves the recent window open-ended.
				IEnumerable<RecentLicensesDenialsResponse> resultSecond = GetRecentLicensesDenialsQueryResult(request, session, request.RecentStartTimeUTC, null, deniedServersIds, FeatureVendorServerID);

				foreach (var item in resultFirst)
				{
					if (!featuresDenials.ContainsKey(item.FeatureName))
					{
						featuresDenials.Add(item.FeatureName, item);
					}
					else
					{
						featuresDenials[item.FeatureName].NumberOfDenials += item.NumberOfDenials;
					}
				}

				foreach (var item in resultSecond)
				{
					// A feature seen only in the recent window moves its count into
					// NumberOfRecentDenials and gets zero older denials, so 4 recent denials give
					// 0 and 4; a feature with 3 older and 2 recent denials ends with 3 and 2.
					if (!featuresDenials.ContainsKey(item.FeatureName))
					{
						item.NumberOfRecentDenials = item.NumberOfDenials;
						item.NumberOfDenials = 0;
						featuresDenials.Add(item.FeatureName, item);
					}
					else
					{
						featuresDenials[item.FeatureName].NumberOfRecentDenials += item.NumberOfDenials;
					}
				}
			}

			// Sorting uses the older-window count, so features with only recent denials sort after
			// those with older ones.
			return featuresDenials.Values.OrderByDescending(o => o.NumberOfDenials).ToList();
        }

		private IEnumerable<RecentLicensesDenialsResponse> GetRecentLicensesDenialsQueryResult(RecentLicensesDenialsRequest request, ISession session, DateTime? startTime, DateTime? endTime, IList<int> deniedServersIds, IList<FeatureVendorServerID> features) 
		{
			// Server names are lowercased here and again in the query, so the match ignores case.
			List<string> servers = request.Servers?.Select(s=>s.ToLower()).ToList();
			List<int> categories = request.DenialCategories?.Select(c => (int)c).ToList();

			var testQuery = session.Query<Denial>().Join(session.Query<LicenseServer>(), den => den.LicenseServer.ID, srv => srv.ID, (den, srv) => new { den.FeatureName, den.Vendor, ServerID = srv.ID, srv.Description, den.ActionTimeUtc, den.Status, den.DenialCategory, ServerEnabled = srv.Enabled });

			// Denials are kept for every server whose Enabled flag is anything other than false.
			testQuery = testQuery.Where(d => d.ServerEnabled != CharBool.False);

			if (startTime.HasValue)
			{
				testQuery = testQuery.Where(d => d.ActionTimeUtc >= startTime.Value);
			}
			if (endTime.HasValue)
			{
				testQuery = testQuery.Where(d => d.ActionTimeUtc < endTime.Value);
			}
			if (request.GetTrueDenialsOnly)
			{
				// Under this filter, denials with no status count as true denials.
				testQuery = testQuery.Where(d => d.Status == null || (int?)d.Status == (int)DenialStatus.TrueDenial);
			}
			if (categories != null && categories.Count > 0)
			{
				testQuery = testQuery.Where(d => categories.Contains((int)d.DenialCategory));
			}
			if (servers != null && servers.Count > 0)
			{
				testQuery = testQuery.Where(srv => servers.Contains(srv.Description.ToLower()));
			}
			if (deniedServersIds != null && deniedServersIds.Count > 0) 
			{
				// Denials on the servers in this list are excluded.
				testQuery = testQuery.Where(d => !deniedServersIds.Contains(d.ServerID));
			}

			// The license match runs in memory on the loaded rows. Each feature group then yields
			// its denial count, and IsPending is set when any denial in that window has no status.
			return testQuery.ToList().Where(rd => features.Any(f => f.Name == rd.FeatureName && f.Vendor == rd.Vendor && rd.ServerID == f.ParentServerID)).GroupBy(d => d.FeatureName).Select(g => new RecentLicensesDenialsResponse { FeatureName = g.Key, NumberOfDenials = g.Count(), IsPending = g.Count(dg => dg.Status == null) > 0 }).ToList();
		}
    }
}
