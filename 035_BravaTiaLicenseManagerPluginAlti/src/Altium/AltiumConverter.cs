/*
 * Maps Altium JSON entities and log text onto the plugin's common feature, usage and log-action
 * types. The analyzer calls ConvertLicense per license and ConvertLicenseLease per lease;
 * ConvertLogs wraps raw log text in a LogData record, and ConvertLogDataToLogAction deserializes
 * log text and turns each lease-log entry into an ILogAction through ConvertLeaseLogToLogAction
 * and ParseAction. ParseDate is the shared date reader. Errors are logged and rethrown, so one bad
 * entry fails the whole call.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.LicenseManager.Plugin.Execute.Tools;
using BravaTia.LicenseManager.Plugin.Altium.JSON.Entities;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Altium.Altium
{
    public class AltiumConverter
    {
        /// <summary>
        /// Expiration text that ParseDate maps to Tools.PERMANENT_LICENSE_EXPIRATION_DATE instead
        /// of parsing.
        /// </summary>
        private const string PERMANENT_EXPIRATION = "Never";
        public const string VENDOR = "Altium";
        private const string AltiumInLogActionName = "OUT";
        private const string AltiumOutLogActionName = "IN";
        private const string AltiumDenialLogActionName = "Rejected";
        /// <summary>
        /// Converts from License to ILicenseManagerFeature
        /// </summary>
        /// <param name="license"></param>
        /// <returns>ILicenseManagerFeature object</returns>
        public static ILicenseManagerFeature ConvertLicense(License license)
        {
            ILicenseManagerFeature license_manager_feature = new LicenseManagerFeature();

            try
            {
                license_manager_feature.Name = license.ProductName;
                license_manager_feature.Vendor = VENDOR;

                // UserCount has the form used/total: "3 / 10" gives Quantity 10 and
                // NumberOfLicensesInUse 3; text without a slash throws IndexOutOfRangeException,
                // which is logged and rethrown.
                string[] userCountArray = license.UserCount.Split('/');
                license_manager_feature.Quantity = int.Parse(userCountArray[1].Trim());
                license_manager_feature.NumberOfLicensesInUse = int.Parse(userCountArray[0].Trim());

                DateTime expirationDate = ParseDate(license.ExpirityDate);
                // A dated expiration is moved to 23:59 of its day, so a date parsed at midnight
                // becomes 23:59 that day; the permanent marker is left as is.
                if (expirationDate != Tools.PERMANENT_LICENSE_EXPIRATION_DATE)
                {
                    expirationDate = expirationDate.AddHours(23).AddMinutes(59);
                }
                // Unlike ParseDate this uses DateTime.Parse, so an unreadable start date throws
                // instead of becoming DateTime.MinValue.
                DateTime issueDate = DateTime.Parse(license.StartDate);
                // The feature gets a single expiration entry covering its full quantity, with the
                // license Id as SN.
                var expiration = new FeatureExpirationDate
                {
                    ExpirationDate = expirationDate,
                    Quantity = license_manager_feature.Quantity,
                    IssuingDate = issueDate,
                    SN = license.Id
                };
                license_manager_feature.ExpirationDates = new List<IExpirationDate>();
                license_manager_feature.ExpirationDates.Add(expiration);
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error converting Altium license to feature", e);
                throw;
            }

            return license_manager_feature;
        }

        /// <summary>
        /// Converts from AltiumLicenseLeaseResponse to ILicenseInUse
        /// </summary>
        /// <param name="licenseLease"></param>
        /// <returns>ILicenseInUse object</returns>
        public static ILicenseInUse ConvertLicenseLease(AltiumLicenseLeaseResponse licenseLease)
        {
            ILicenseInUse license_leases = new LicenseUsage();
            
            try
            {;
                license_leases.LmStartTime = ParseDate(licenseLease.StartDate,licenseLease.StartDateValue);
                license_leases.NumOfLicenses = 1;
                string userName = licenseLease.ContactName;
                string computerName = string.Empty;
                // ContactName may carry a workstation prefix: "host:user" yields workstation
                // "host" and user "user"; text after a second colon is dropped, without a colon
                // the workstation stays empty, and a null name throws.
                if (userName.Contains(":"))
                {
                    string[] splitUser = userName.Split(':');
                    computerName = splitUser[0];
                    userName = splitUser[1];
                }

                license_leases.LicenseUser = new User(userName);
                license_leases.WorkstationName = computerName;
                license_leases.Password = licenseLease.Id;
            }
            catch (Exception e)
            {
                PluginLogger.Instance().Error("Error converting AltiumLicenseLeaseResponse license to usage", e);
                throw;
            }

            return license_leases;
        }
        /// <summary>
        /// Unreadable text is not an error here: TryParse leaves the date as DateTime.MinValue,
        /// while a null string throws on Equals.
        /// </summary>
        private static DateTime ParseDate(string dateString, double? daysAfterCenturyStart = null)
        {
            if (dateString.Equals(PERMANENT_EXPIRATION))
            {
                return Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
            }
            DateTime date;
            DateTime.TryParse(dateString, out date);
            // With a numeric day value, only its fractional part is added to the date part as time
            // of day, replacing the string's own time; 45000.75 adds 0.75 days, giving 18:00.
            if (daysAfterCenturyStart != null)
            {
                date = (date.Date).AddDays((double)(daysAfterCenturyStart - Math.Floor((double)daysAfterCenturyStart)));
            }
            // Milliseconds are cut off so the result has whole-second precision.
            date = date.AddMilliseconds(-1 * date.Millisecond);
            return date;
        }

        /// <summary>
        /// Converts log files to log data
        /// </summary>
        /// <param name="licenseLeasesLogResponse"></param>
        /// <param name="serverLocalDate"></param>
        /// <param name="hostId"></param>
        /// <returns>List of LogData objects</returns>
        internal static List<LogData> ConvertLogs(string licenseLeasesLogResponse, DateTime serverLocalDate, int hostId)
        {
            // The whole response string becomes the single line of one LogData, tagged with the
            // Altium vendor, the host id and the LmUtil reader type.
            List<LogData> logData = new List<LogData>(1);
            logData.Add(new LogData(serverLocalDate,new string[] { licenseLeasesLogResponse }, VENDOR, hostId, BravaTia.Shared.Public.Enums.LogReaderType.LmUtil));
            return logData;
        }


        /// <summary>
        /// Parse log data
        /// </summary>
        /// <param name="logActionData">Log data</param>
        public static IList<ILogAction> ConvertLogDataToLogAction(string[] logActionData)
        {
            try
            {
                IList<ILogAction> logActionList = new List<ILogAction>();
                for (int i = 0; i < logActionData.Length; i++)
                {
                    // Empty entries are skipped; every other entry must be a complete JSON
                    // document whose model.LeasesLog items each become one action.
                    if (logActionData[i].Length > 0)
                    {
                        AltiumLicenseLeasesLogResponse log = JSONHelper.Deserialise<AltiumLicenseLeasesLogResponse>(logActionData[i]);
                        foreach (LeasesLog leaseLog in log.model.LeasesLog)
                        {
                            ILogAction newLog = ConvertLeaseLogToLogAction(leaseLog);
                            logActionList.Add(newLog);
                        }
                    }
                }

                return logActionList;
            }
            catch (Exception ex)
            {
                // Rethrowing discards the actions collected so far.
                PluginLogger.Instance().Error("Error converting logActionData array to ILogAction list", ex);
                throw;
            }

        }
        /// <summary>
        /// Converts  LeasesLog json object to ILogAction object
        /// </summary>
        /// <param name="leaseLog"></param>
        /// <returns> ILogAction object </returns>
        public static ILogAction ConvertLeaseLogToLogAction(LeasesLog leaseLog)
        {
            try
            {
                ILogAction logAction = new LogAction();
                logAction.ActionTimeStr = leaseLog.ActionTime;
                // ActionTimeStr keeps the raw text, while ActionTimeUtc is the ParseDate result
                // with no time-zone conversion applied.
                logAction.ActionTimeUtc = ParseDate(leaseLog.ActionTime);
                logAction.ActionType = ParseAction(leaseLog.ActionName);
                logAction.IsFalseDenial = '0';
                logAction.FeatureName = leaseLog.ProductName;
                logAction.NumOfLicenses = 1;
                logAction.Product = leaseLog.ProductName;
                logAction.Vendor = VENDOR;
                if (leaseLog.UserName != null)
                {
                    // UserName is read as space-separated: the first token is the user and the
                    // last the workstation, so a single token fills both and middle tokens are
                    // ignored.
                    string[] userArray = leaseLog.UserName.Split(' ');
                    if (userArray != null && userArray.Length > 0)
                    {
                        logAction.UserName = userArray.First();
                        logAction.WorkstationName = userArray.Last();
                    }
                }

                return logAction;
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error("Error converting LeasesLog to ILogAction", ex);
                throw;
            }
        }
        /// <summary>
        /// Parses the action of the log.
        /// </summary>
        /// <param name="actionName">Name of the action.</param>
        private static string ParseAction(string actionName)
        {
            // Matching is case-sensitive and uses the constants' values: "OUT" gives LogAction.IN,
            // "IN" gives LogAction.OUT and "Rejected" gives LogAction.DENIED.
            switch (actionName)
            {
                case AltiumInLogActionName:
                    {
                        return LogAction.IN;
                    }
                case AltiumOutLogActionName:
                    {
                        return LogAction.OUT;
                    }
                case AltiumDenialLogActionName:
                    {
                        return LogAction.DENIED;
                    }
                default:
                    {
                        // An unknown name is logged and passed through unchanged as the action
                        // type.
                        PluginLogger.Instance().WarnFormat("Unknown Altium action {0}", actionName);
                        return actionName;
                    }
            }
        }
    }
}
