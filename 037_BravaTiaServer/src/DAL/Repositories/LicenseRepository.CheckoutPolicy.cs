/*
 * Reads license rows as sorted conflicted-feature records and writes checkout policies onto the
 * duplicate-group fields of licenses. The update entry opens its own session and transaction,
 * applies per-license policies (extending a package's policy to its member licenses), then
 * per-vendor policies, and commits once at the end. Both paths funnel into a private overload that
 * sets or clears the policy fields and refreshes the customer's feature statistics cache for the
 * touched IDs. GetByIds instead works inside a session supplied by the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NHibernate;
using NHibernate.Linq;
using BravaTia.Server.Logic.Licenses.FeatureResolver;
using BravaTia.Server.Logic;
using BravaTia.Server.VO;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using System.Collections;
using NHibernate.Criterion;
using log4net;
using BravaTia.Server.Services.DataContracts;

namespace BravaTia.Server.DAL.Repositories
{
    public sealed partial class LicenseRepository : RepositoryBase<License, int?>
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseRepository));
        /// <summary>
        /// Sort order given to licenses whose SortOrder is null, so they sort after any with a
        /// lower explicit order.
        /// </summary>
        public static int DEFAULT_SORT_VALUE = 100;
        private static object locker = new object();
        /// <summary>
        /// Returns null when the query throws, because the list starts as null and the catch only
        /// logs.
        /// </summary>
        internal IList<ConflictedFeature> GetByIds(ISession session, List<int> featureIdlist)
        {
            License licAlias = null;
            IList<ConflictedFeature> featCfgLst = null;
            try
            {
                featCfgLst = session.QueryOver(() => licAlias).Where(Restrictions.On(() => licAlias.ID).IsIn(featureIdlist)).List()
                                                                .Select(l => new ConflictedFeature()
                                                                {
                                                                    ID = l.ID,
                                                                    Name = l.Name,
                                                                    LicenseType = l.LicenseType,
                                                                    SortOrder = l.SortOrder ?? DEFAULT_SORT_VALUE
                                                                }).ToList();
                // Sorting happens in memory after projection; OrderBy is stable, so equal orders
                // keep query order. A license with SortOrder 5 comes before one with null (100),
                // which comes before one with 150.
                featCfgLst = featCfgLst.OrderBy(c => c.SortOrder).ToList();
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Failed to get conflicted features by ids. id :{0}", String.Join(",", featureIdlist)), ex);
            }
            return featCfgLst;
        }

        internal void UpdateCheckoutPolicy (UpdateCheckoutPolicyRequest request)
        {
            using (ISession session = SessionProducer.Instance.OpenSession(CustomerName, false, 120, null))
            {
                using(ITransaction tr = session.BeginTransaction())
                {
                    if (request.LicenseCheckoutPolicies != null && request.LicenseCheckoutPolicies.Count > 0)
                    {
                        List<int> licenseIds = request.LicenseCheckoutPolicies.Select(l => l.LicenseID).ToList();
                        // Keeps non-standalone licenses whose source is null, any source other
                        // than Customer or Vendor, or Customer with no DupGroup set;
                        // Vendor-sourced licenses and Customer ones with a DupGroup are left
                        // untouched.
                        var licenses = session.QueryOver<LicenseDupGroup>()
                                              .Where(Restrictions.On<LicenseDupGroup>(l => l.ID).IsIn(licenseIds))
                                              .Where(l => l.LicenseType != LicenseTypes.StandAlone)
                                              .Where(l => l.DupGroupSource == null || ((l.DupGroupSource != CheckoutPolicySource.Customer || (l.DupGroupSource == CheckoutPolicySource.Customer && l.DupGroup == null)) && l.DupGroupSource != CheckoutPolicySource.Vendor))
                                              .List();
                        foreach (var item in request.LicenseCheckoutPolicies)
                        {
                            // Request entries whose ID was filtered out or not found are skipped
                            // silently; two entries for the same ID are both applied, so the later
                            // one wins.
                            var license = licenses.Where(l => l.ID == item.LicenseID).SingleOrDefault();
                            if (license != null)
                            {
                                var relatedLicenses = new List<LicenseDupGroup>() { license };
                                // A PackageID of 0 marks a package: its member licenses get the
                                // same policy, except members named in the request, whose own
                                // entry governs. This member query applies no type or source
                                // filter.
                                if (license.PackageID == 0)
                                {
                                    var relatedlicType = session.QueryOver<LicenseDupGroup>()
                                                                  .Where(l => l.PackageID == license.ID)
                                                                  .Where(Restrictions.Not(Restrictions.On<LicenseDupGroup>(l => l.ID).IsIn(licenseIds)))
                                                                  .List();
                                    relatedLicenses.AddRange(relatedlicType);
                                }
                                UpdateCheckoutPolicy(item.CheckoutPolicy, relatedLicenses);
                            }
                        }
                    }

                    // Runs after the license policies in the same transaction, and Manual passes
                    // this filter, so a vendor policy overwrites a per-license policy on that
                    // vendor's licenses.
                    if (request.VendorCheckoutPolicies != null && request.VendorCheckoutPolicies.Count > 0)
                    {
                        foreach (var item in request.VendorCheckoutPolicies)
                        {
                            var licenses =session.QueryOver<LicenseDupGroup>().Where(l => l.Vendor == item.Vendor)
                                .Where(l => l.DupGroupSource == null ||
                                            (l.DupGroupSource != CheckoutPolicySource.Customer &&
                                             l.DupGroupSource != CheckoutPolicySource.Vendor)).List();
                            UpdateCheckoutPolicy(item.CheckoutPolicy, licenses);
                        }
                    }
                    // The single commit persists changes to loaded entities; an exception before
                    // it leaves the transaction uncommitted, and disposing it rolls the changes
                    // back.
                    tr.Commit();
                }
            }

        }

        /// <summary>
        /// A null policy clears both fields; otherwise the source becomes Manual with the converted
        /// group. A null or empty list changes nothing and skips the cache refresh.
        /// </summary>
        private void UpdateCheckoutPolicy(CheckoutPolicy? checkoutPolicy, IList<LicenseDupGroup> licenses)
        {
            if (licenses != null && licenses.Count > 0)
            {
                foreach (var lic in licenses)
                {
                    if (!checkoutPolicy.HasValue)
                    {
                        lic.DupGroupSource = null;
                        lic.DupGroup = null;
                    }
                    else
                    {
                        lic.DupGroupSource = CheckoutPolicySource.Manual;
                        lic.DupGroup = checkoutPolicy.Value.ToFLEXlmDupGroup();
                    }
                }
                CustomerMapper customerSetting = CustomerMapper.Map[base.CustomerName];
                // The cache is refreshed for each batch before the caller commits.
                customerSetting.CustomerFeaturesStatisticsCache.RefreshFeatures(licenses.Select(l => l.ID).ToList(), true);
            }
        }
    }
}
