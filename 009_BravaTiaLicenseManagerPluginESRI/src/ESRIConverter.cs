/*
 * Static helpers that map ArcGIS Online entities into the plugin's license model. A purchased
 * entitlement becomes a FlexLm-typed feature with one expiration record, and a session or a user
 * allocation becomes a single-license usage entry. Portal timestamps are millisecond Unix epoch
 * values, which ParseDate turns into UTC DateTime values. Each converter logs a failure and
 * rethrows it, so ESRIAnalyzer decides the error status.
 */
#region

using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.ESRI.Entities;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public;

#endregion

namespace BravaTia.LicenseManager.Plugin.ESRI
{
    public class ESRIConverter
    {

        /// <summary>
        /// The entitlement key becomes the feature name. The provision item id becomes the
        /// additional key and also the serial number of the single expiration record.
        /// </summary>
        public static ILicenseManagerFeature ConvertLicense(KeyValuePair<string, Dictionary<string, int>> entitlement, Provision provision, string vendor)
        {

            ILicenseManagerFeature newFeature = new LicenseManagerFeature();
            try
            {
                newFeature.LicenseType = LicenseTypes.FlexLm;
                newFeature.DupGroup = FLEXlmDupGroup.Vendor | FLEXlmDupGroup.UserProject | FLEXlmDupGroup.HostnameAndDispaly;
                newFeature.Name = entitlement.Key;
                newFeature.AdditionalKey = provision.ItemId;

                newFeature.Vendor = vendor;


                // The dictionary indexer throws KeyNotFoundException when the entitlement has no
                // "num" entry.
                newFeature.Quantity = entitlement.Value["num"];
               
                // Provisional value; ESRIAnalyzer replaces it with the sum of the feature's usage
                // entries.
                newFeature.NumberOfLicensesInUse = entitlement.Value["num"];

                var expirationDate = ParseDate(provision.EndDate);
                // A finite end date moves to the last second of its day, so midnight becomes
                // 23:59:59 of the same day; the permanent marker date is left unchanged.
                if (expirationDate != Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                    expirationDate = expirationDate.AddHours(23).AddMinutes(59).AddSeconds(59);

                var issueDate = ParseDate(provision.StartDate);
                var expirationDates = new FeatureExpirationDate { ExpirationDate = expirationDate, Quantity = newFeature.Quantity, IssuingDate = issueDate, SN = provision.ItemId };
                newFeature.ExpirationDates = new List<IExpirationDate>();
                newFeature.ExpirationDates.Add(expirationDates);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error converting Esri license to feature", ex);
                throw;
            }
            return newFeature;
        }

        public static ILicenseInUse ConvertUsage(long lastLogin, string contactName, string sessionName, DateTime executionTime, string sessionId)
        {
            ILicenseInUse newLicenseUsage = new LicenseUsage();
            try
            {
                // A creation time of zero or more is parsed as epoch milliseconds. A negative
                // value falls back to the analysis execution time, and the entry is flagged
                // inaccurate and held.
                if (lastLogin >= 0)
                {
                    newLicenseUsage.LmStartTime = ParseDate(lastLogin);
                }
                else
                {
                    newLicenseUsage.LmStartTime = executionTime;
                    newLicenseUsage.StartTimeNotAccurate = true;
                    newLicenseUsage.IsHeld = true;
                }

                newLicenseUsage.NumOfLicenses = 1;
                newLicenseUsage.LicenseUser = new User(contactName);
                newLicenseUsage.WorkstationName = sessionName;
                newLicenseUsage.LicenseType = LicenseTypes.FlexLm;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error converting Esri usage", ex);
                throw;
            }
            return newLicenseUsage;
        }
        /// <summary>
        /// Allocations carry no time information, so the entry is flagged inaccurate and held, and
        /// the user name also fills the workstation name.
        /// </summary>
        public static ILicenseInUse ConvertAllocation(string contactName, DateTime executionTime)
        {
            ILicenseInUse newLicenseUsage = new LicenseUsage();
            try
            {
               
                newLicenseUsage.StartTimeNotAccurate = true;

                newLicenseUsage.IsHeld = true;

                newLicenseUsage.NumOfLicenses = 1;
                newLicenseUsage.LicenseUser = new User(contactName);
                newLicenseUsage.WorkstationName = contactName;
                newLicenseUsage.LicenseType = LicenseTypes.FlexLm;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error converting Esri usage", ex);
                throw;
            }
            return newLicenseUsage;
        }

        /// <summary>
        /// Adds the value as milliseconds to the Unix epoch in UTC, so 86,400,000 gives midnight
        /// one day after the epoch; negative values fall before the epoch.
        /// </summary>
        public static DateTime ParseDate(long date)
        {
            DateTime dateTime = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
            return dateTime.AddMilliseconds(date);
        }
    }
}
