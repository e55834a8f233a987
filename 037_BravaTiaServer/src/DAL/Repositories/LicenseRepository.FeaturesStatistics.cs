/*
 * Reads license features with their server data and usage totals into statistics records, and ends
 * the open quantity rows of a license. GetFeaturesStatistics opens its own session, narrows the
 * query by feature IDs and/or server, and otherwise drops features on deleted servers before
 * projecting each one. UpdateLicenseWithQuantity has two forms: one opens a session and
 * transaction, calls the session form, updates the license and commits, while the session form
 * leaves committing to its caller.
 */
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Tables = BravaTia.Server.DAL.Tables;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        /// <summary>
        /// Returns features with names and usages
        /// </summary>
        internal IList<FeatureStatistics> GetFeaturesStatistics(IEnumerable<int> featureIDs = null, int? licenseServerID = null)
        {
            IList<FeatureStatistics> stats = null;
            using (var session = SessionProducer.Instance.OpenSession(CustomerName))
            {
                // Read-uncommitted lets this read-only query see rows that other transactions have
                // not committed yet, and it never commits anything itself.
                using (session.BeginTransaction(IsolationLevel.ReadUncommitted))
                {
                    var query = from feature in session.Query<License>()
                                select feature;

                    // The deleted-server filter is added only when neither filter was given, so
                    // asking for server 5 also returns its features when that server is marked
                    // deleted.
                    bool wasIDsOrServerID = false;

                    // An empty ID list counts as no list, so it does not filter down to zero
                    // features.
                    if (featureIDs != null && featureIDs.Any())
                    {
                        query = query.Where(f => featureIDs.Contains(f.ID));
                        wasIDsOrServerID = true;
                    }
                    if (licenseServerID != null)
                    {
                        query = query.Where(f => f.ParentServer.ID == licenseServerID); // for disable license server 
                        wasIDsOrServerID = true;
                    }
					if (!wasIDsOrServerID)
					{
						query = query.Where(f => f.ParentServer.Enabled != (int)SwitchState.DELETED); // if its disabled we do not need this
					}

					// Each feature is paired with its UsedLicenses collection so that the sums
					// below can run over it.
					var projectedQuery =
                         from feature in query
                         select new
                         {
                             feature,
                             usage = feature.UsedLicenses,
                         };

                    // Sums are cast to int? so that a feature with no usage rows gives null and
                    // then 0. For usage rows (3 licenses, Borrowed 1) and (2, 0), in use is 5 and
                    // borrowed is 3*1 + 2*0 = 3.
                    stats = projectedQuery.Select(x => new FeatureStatistics
                    {
                        LicenseId = x.feature.ID,
                        FeatureName = x.feature.Name, 
                        Vendor = x.feature.Vendor, 
                        LicenseType = x.feature.LicenseType.ToString(), 
                        HostIds = x.feature.HostIDs, 
                        PackageID = x.feature.PackageID,
                        ProductName = x.feature.DescriptionObj.Description,
                        TotalNumOfLicenses = x.feature.Quantity, 
                        NumOfTokens = x.feature.NumOfTokens != null ? x.feature.NumOfTokens.Value : 0,
                        Version = x.feature.Version,
                        AdditionalKey = x.feature.AdditionalKey,
						DateToUTC = x.feature.DateToUTC,
						VendorString = x.feature.VendorString,
                        NamedQuantity = x.feature.BaseQuantity,
                        SortOrder = x.feature.SortOrder,
                        IsJALDERENLicensed = x.feature.JALDERENLicensed == 49,
                        DupGroup = x.feature.DupGroup,
                        CheckoutPolicySource = x.feature.DupGroupSource,

                        ShowInStatistics = x.feature.ShowInStatistics,
                        LicenseServerId = x.feature.ParentServer.ID,
                        LicenseServerType = x.feature.ParentServer.LmType,
                        Server = x.feature.ParentServer.Description,
                        LicenseServerEnabled = x.feature.ParentServer.Enabled,
                        IsLicenseServerTokenEnabled = x.feature.ParentServer.IsTokenEnabled == 49,

                        NumOfLicensesInUse = x.usage.Sum(c => (int?)c.NumOfLicenses) ?? 0,
                        NumOfBorrowedLicenses = x.usage.Sum(c => (int?)(c.NumOfLicenses * c.Borrowed)) ?? 0

                    }).ToList();
                }
            }
            return stats;
        }

        /// <summary>
        /// This form owns the session and transaction, so the raw update and the entity update are
        /// committed together, and neither is committed if either fails.
        /// </summary>
        public void UpdateLicenseWithQuantity(License license, DateTime obsoletionTime)
        {
            using (var session = SessionProducer.Instance.OpenSession(CustomerName, false))
            {
                using (var tran = session.BeginTransaction())
                {
                    UpdateLicenseWithQuantity(license, obsoletionTime, session);
                    session.Update(license);
                    tran.Commit();
                }
            }
        }
        /// <summary>
        /// The caller must pass a session with an active transaction and commit it, because this
        /// method never commits.
        /// </summary>
        public void UpdateLicenseWithQuantity(License license, DateTime obsoletionTime, ISession session)
        {
            // Only quantity rows of this license that are still open, with DATE_TO_UTC null, get
            // the end time; rows that are already closed keep their dates.
            string updateQuantity =
                        $@"UPDATE {Tables.JALDEREN_LICENSE_QUANTITIES} SET DATE_TO_UTC=:endtimeutc 
							  WHERE DATE_TO_UTC IS NULL AND LICENSE_ID = :id";
            ISQLQuery query = session.CreateSQLQuery(updateQuantity);
            query.SetInt32("id", license.ID);
            query.SetDateTime("endtimeutc", obsoletionTime);
            query.ExecuteUpdate();

            // AddQuantity runs only when the license itself has no end date, and it gets the same
            // time that was used to close the old rows.
            if (!license.DateToUTC.HasValue)
            {
                AddQuantity(session, license, obsoletionTime);
            }
        }
    }
}
