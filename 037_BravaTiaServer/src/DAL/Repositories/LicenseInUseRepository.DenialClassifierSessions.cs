/*
 * Adds two NHibernate queries over license-in-use history records to the repository. One returns a
 * user's full records for a single license (vendor, feature, type and additional key) that started
 * at or after a given time. The other projects records in a time window into
 * DenialClassifierSession objects, optionally narrowed by features and user IDs. Each call opens
 * and disposes its own session.
 */
using NHibernate.Criterion.Lambda;
using NHibernate.Transform;
using BravaTia.Shared.Public.Enums;
using NHibernate.Criterion;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Interceptions;
using BravaTia.Server.Logic;
using System.Collections.Generic;
using System.Linq;
using System;

namespace BravaTia.Server.DAL.Repositories
{
	public partial class LicenseInUseRepository : RepositoryBase<LicenseInUseHS, int?>
	{
		/// <summary>
		/// Matches the parent license on all four key fields plus the user, ordered by ascending
		/// ID.
		/// </summary>
		public IList<LicenseInUseHS> GetByUserFeatureServerAndStartTime(String vendor, String featureName, LicenseTypes licenseType, String additionalKey, User user, DateTime startTime)
		{
			IList<LicenseInUseHS> ret = null;
			LicenseInUseHS licenseInUseAlias = null;
			License licenseAlias = null;
			using (var session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
			using (var transaction = session.BeginTransaction())
			{
				var licenseInUsesQueryOver =
					session.QueryOver<LicenseInUseHS>(() => licenseInUseAlias)
						.JoinAlias(() => licenseInUseAlias.ParentLicense, () => licenseAlias)
						.Where(() => licenseAlias.Vendor == vendor && licenseAlias.Name == featureName && licenseAlias.LicenseType == licenseType && licenseAlias.AdditionalKey == additionalKey)
						.And(() => licenseInUseAlias.LicenseUser == user)
						.And(() => licenseInUseAlias.StartTime>=startTime)
						.OrderBy(() => licenseInUseAlias.ID).Asc;

				// List runs the query while the session is still open, so the returned list stays
				// usable after disposal.
				ret = licenseInUsesQueryOver.List();
			}
			return ret;
		}
		//gets temporary data for session denial classification
		internal IList<Logic.DenialClassifierSession> GetHistoricSessionForDenialClassifying(DateTime startTime, DateTime endTime, List<int> userIDs, List<string> features, int denialUsageToleranceInterval)
		{
			// This interceptor is handed to the session opener for this query only.
			AddUseIndexHS2 addUseIndexHS2 = new AddUseIndexHS2();
			IList<Logic.DenialClassifierSession> ret = null;
			User userAlias = null;
			License licenseAlias = null;
			LicenseInUseHS licenseInUseHsAlias = null;
			using (var session = SessionProducer.Instance.OpenSession(CustomerName, true, 120, addUseIndexHS2))
			{
				try
				{
					// The lower bound drops only whole seconds, so 10:15:42.300 becomes
					// 10:15:00.300; the upper bound is pushed out by the tolerance, so 11:00:00
					// with 30 becomes 11:00:30.
					var queryOver =
						session.QueryOver<LicenseInUseHS>(() => licenseInUseHsAlias)
							.Where(() => licenseInUseHsAlias.StartTime >= startTime.AddSeconds(-startTime.Second)
							             && licenseInUseHsAlias.StartTime <= endTime.AddSeconds(denialUsageToleranceInterval))
							.JoinAlias(() => licenseInUseHsAlias.ParentLicense, () => licenseAlias)
							.JoinAlias(() => licenseInUseHsAlias.LicenseUser, () => userAlias);

					// A null or empty feature list applies no feature filter.
					if (features != null && features.Count > 0)
					{
						queryOver.Where(() => licenseAlias.Name.IsIn(features));
					}

					// A null or empty user list applies no user filter.
					if (userIDs != null && userIDs.Count > 0)
					{
						queryOver.Where(() => licenseInUseHsAlias.LicenseUser.IsIn(userIDs));
					}

					Logic.DenialClassifierSession sessionForDenialClassifing = null;

					// Each alias must match a property name of DenialClassifierSession, because
					// AliasToBean fills the objects by name.
					queryOver.SelectList(x => x
						.Select(() => licenseInUseHsAlias.LicenseUser.ID).WithAlias(() => sessionForDenialClassifing.UserID)
						.Select(() => userAlias.UserName).WithAlias(() => sessionForDenialClassifing.UserName)
						.Select(() => licenseInUseHsAlias.StartTime).WithAlias(() => sessionForDenialClassifing.StartUtc)
						.Select(() => licenseInUseHsAlias.Workstation).WithAlias(() => sessionForDenialClassifing.WorkstationName)
						.Select(() => licenseAlias.Vendor).WithAlias(() => sessionForDenialClassifing.VendorName)
						.Select(() => licenseAlias.Name).WithAlias(() => sessionForDenialClassifing.FeatureName)
					);
					queryOver.TransformUsing(Transformers.AliasToBean<Logic.DenialClassifierSession>());

					ret = queryOver.List<Logic.DenialClassifierSession>();
				}
				catch (Exception e)
				{
					// The error is logged and not rethrown, so callers get null rather than an
					// exception.
					_logger.Error(e);
				}
			}

			return ret;
		}

	}
}
