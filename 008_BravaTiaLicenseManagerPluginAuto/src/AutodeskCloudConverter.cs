/*
 * Turns Autodesk Cloud entitlement pools, subscriptions and users into the plugin's feature and
 * license-usage objects. ConvertLicense maps a pool's code and seat counts onto a feature and
 * picks its license type from the pool's subscription model. When a subscription is given, it also
 * builds one expiration entry from the subscription dates. ConvertLicenseAllocation makes a
 * one-license usage record per user. Every method logs failures through the shared plugin logger
 * and rethrows them, so callers still see the original exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using Enums = BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud
{
    public class AutodeskCloudConverter
    {
        private static readonly ILog _logger = PluginLogger.Instance();

        /// <summary>
        /// Vendor name stamped on every feature; it is protected so the legacy converter reuses the
        /// same value.
        /// </summary>
        protected static readonly string _vendor = "Autodesk Cloud" ;

        public static ILicenseManagerFeature ConvertLicense(EntitlementPool pool, Subscription subscription)
        {
            ILicenseManagerFeature licFeature = new LicenseManagerFeature();

            try
            {
                licFeature.Name = pool.poolCode;
                licFeature.Vendor = _vendor;

                // Quantity is seats purchased and licenses in use is seats assigned, so a pool
                // with 10 purchased and 4 assigned yields Quantity 10 and 4 in use.
                licFeature.Quantity = pool.seats.purchased;
                licFeature.LicenseType = ParseLicenseType(pool);
                licFeature.NumberOfLicensesInUse = pool.seats.assigned;

               // Without a subscription the feature carries no expiration dates at all (null, not
               // an empty list); with one, the pool id becomes the serial number of the single
               // expiration entry.
               licFeature.ExpirationDates = subscription != null ? GetExpirationDatesForSubscription(subscription, licFeature.Quantity, pool.poolId) : null;
            }
            catch (Exception e)
            {
                _logger.Error("Error converting Autodesk cloud entitlement to feature", e);
                throw;
            }

            return licFeature;
        }

        public static ILicenseInUse ConvertLicenseAllocation(JSON.Entities.User user, EntitlementPool entitlementPool)
        {
            ILicenseInUse licUsage = new LicenseUsage();
            try
            {
                // Each user counts as exactly one license, and the user's full name is also used
                // as the workstation name.
                licUsage.NumOfLicenses = 1;
                var userName = user.firstName + " " + user.lastName;
                licUsage.LicenseUser = new Common.User(userName);
                licUsage.WorkstationName = userName;

            }
            catch (Exception e)
            {
                _logger.Error("Error converting Autodesk cloud allocation to license in use", e);
                throw;
            }

            return licUsage;
        }
        private static DateTime ParseDate(string dateToParse)
        {
            try
            {
                // Only the exact yyyy-MM-dd form is accepted, giving midnight of that day marked
                // as UTC; any other form throws FormatException, which is logged and rethrown.
                return DateTime.SpecifyKind(DateTime.ParseExact(dateToParse, "yyyy-MM-dd", CultureInfo.InvariantCulture), DateTimeKind.Utc);
            }
            catch (Exception e)
            {
                _logger.Error("Error parsing the datetime: "+ dateToParse?? "", e);
                throw;
            }
        }
        private static List<IExpirationDate> GetExpirationDatesForSubscription(Subscription subscription, int quantity, string sn)
        {
            try
            {
                 var endTime = ParseDate(subscription.nextBillingTermDate);
                // The next billing date is treated as the first moment outside the term, so one
                // second is taken off: a billing date that parses to midnight UTC gives an
                // expiration of 23:59:59 on the previous day.
                endTime = endTime.AddSeconds(-1);
                var startTime = ParseDate(subscription.startDate );
                var res = new FeatureExpirationDate()
                          {
                              ExpirationDate = endTime,
                              Quantity = quantity,
                              IssuingDate = startTime,
                              SN = sn,
                              
                          };
                return new List<IExpirationDate> { res };
            }
            catch (Exception e)
            {
                _logger.Error("Error getting expiration dates for subscription: " + subscription.subscriptionId, e);
                throw;
            }
        }

        private static Enums.LicenseTypes ParseLicenseType(EntitlementPool pool)
        {
            // A missing pool, model or category collapses to an empty string, and case is ignored,
            // so "Single User" maps to single-user access while anything else, including a missing
            // category, falls back to Token.
            var category = (pool?.subscriptionModel?.category?.ToLower() ?? "").ToLower();
            if (category == "single user")
            {
                return Enums.LicenseTypes.SingleUserAccess;
            }

            return Enums.LicenseTypes.Token;
        }
    }
}
