/*
 * Turns the semicolon-separated usage text built by EPDMCommander into a license analysis with one
 * vendor and four fixed features. Analyze seeds the feature list, GetUserTypeInUse groups the
 * input lines by license type into featureUserName, and FillFeaturesInUseValues turns each group
 * into active licenses on the feature whose name equals that type. Login times are parsed against
 * the formats array and converted from the server time zone to UTC, and entries whose time fails
 * are dropped. featureUserName and _timeZone are per-instance state set during Analyze, so the two
 * helpers must run after that and in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Execute;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.IO;
using BravaTia.LicenseManager.Plugin.EPDM;

namespace BravaTia.LicenseManager.Plugin.EPDM.EPDM
{
    class AnalyzeEpdm
    {

        /// <summary>
        /// Builds the one vendor record shared by every instance; Analyze puts this same object
        /// into each result's Vendors list.
        /// </summary>
        static AnalyzeEpdm()
        {
            _epdmVendor = new VendorDetails();
            _epdmVendor.Name = "SolidWorks";
        }

        static IVendorDetails _epdmVendor;


        /// <summary>
        /// Patterns DateTime.ParseExact tries against the whole string. The first matches what
        /// EPDMCommander writes, so "2018-05-25 05:48:18 PM" parses to 17:48:18.
        /// </summary>
        string[] formats =
        {      "yyyy-MM-dd hh:mm:ss tt",
           "yyyy-MM-dd HH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss",
            //"2017-Oct-19 15:57:11.123" 
            "yyyy-MMM-dd HH:mm:ss.fff",

         "dd-MMM-yy HH:mm:ss.fff",
            "d-MMM-yy hh:mm:ss.fff",
            "d-MMM-yy h:mm:ss",
            "d-MMM-yy H:mm:ss",

            //5/25/2018 5:48:18 PM
            "yyyy/MM/dd h:mm:ss tt",
            "dd/MM/yyyy h:mm:ss tt",
            "d/MM/yyyy h:mm:ss tt",
            "yyyy/MM/d h:mm:ss tt",
          
        };

        /// <summary>
        /// These names must equal the LicenseType strings the SQL query yields, because
        /// FillFeaturesInUseValues matches them exactly; a type not listed here gets no feature and
        /// its users are not reported.
        /// </summary>
        private static List<string> _featuresNames = new List<string> { "CAD Editor", "Contributor", "Viewer","Web" };
        private Dictionary<string, List<EPDMDB>> featureUserName;

        private TimeZoneInfo _timeZone;

        internal ILicenseManagerAnalysis Analyze(StreamReader sr, ILicenseManagerAnalysis retval, TimeZoneInfo timeZone)
        {
            _timeZone = timeZone;
            retval.Vendors = new List<IVendorDetails>
            {
                _epdmVendor
            };

            retval.Features = new List<ILicenseManagerFeature>();
            foreach (var name in _featuresNames)
            {
                ILicenseManagerFeature innerFeature = new LicenseManagerFeature();
                innerFeature.Name = name;
                innerFeature.Vendor = _epdmVendor.Name;
                innerFeature.Quantity = -99;
                innerFeature.ExpirationDates = new List<IExpirationDate>();
                innerFeature.ExpirationDates.Add(new FeatureExpirationDate()
                {
                    ExpirationDate = Tools.PERMANENT_LICENSE_EXPIRATION_DATE,
                    Quantity = -99
                });
                retval.Features.Add(innerFeature);
            }
            // FillFeaturesInUseValues reads featureUserName, which only GetUserTypeInUse creates,
            // so this order must hold.
            this.GetUserTypeInUse(sr);
            this.FillFeaturesInUseValues(retval);

            // Status is OK whatever the input held, and the request time is left empty, as
            // EPDMAnalyzer.PreAnalyzeGetUsagePosition also does.
            retval.Header.Status = LicenseManagerStatus.OK;
            retval.Header.StatusDescription = new OutputState() { Message = "ok" };
            retval.Header.RequestTimeUtc = new DateTime?();
            return retval;

        }


        private void FillFeaturesInUseValues(ILicenseManagerAnalysis server)
        {
            PluginLogger.Instance().Debug("EPDM Analayze: start reading used features.");
            List<EPDMDB> userListInUse = null;
            foreach (ILicenseManagerFeature feature in server.Features)
            {
                // TryGetValue sets userListInUse to null on a miss, so the variable reused across
                // features never carries the previous feature's list.
                this.featureUserName.TryGetValue(feature.Name, out userListInUse);
                if (userListInUse != null)
                {
                    feature.ActiveLicenses = new List<ILicenseInUse>();
                    foreach (var user in userListInUse)
                    {
                        ILicenseInUse aLicense = new LicenseUsage();
                        aLicense.LicenseType = feature.LicenseType;
                        aLicense.LicenseUser = new User(user.Username);
                        aLicense.LmStartTime = this.StringToDate(user.LoginTime);
                        // StringToDate returns DateTime.MinValue on any failure; such an entry is
                        // logged and skipped, so ActiveLicenses can be shorter than the user list.
                        if (aLicense.LmStartTime == DateTime.MinValue)
                        {
                            PluginLogger.Instance().Error("EPDM: Failed parsing license usage for feature: " + feature.LicenseType + "and user name" + aLicense.LicenseUser + "can't parse login time:" + user.LoginTime);
                            continue;
                        }
                        aLicense.WorkstationName = user.ClientComputer;
                        aLicense.NumOfLicenses = 1;
                        feature.ActiveLicenses.Add(aLicense);
                        PluginLogger.Instance().DebugFormat("EPDM Analayze: found one license in use for user {0} using feature {1}.", aLicense.LicenseUser, feature.Name);

                    }
                }
                else
                {
                    PluginLogger.Instance().DebugFormat("EPDM Analayze: no license in use for feature {0}", feature.Name);
                }
            }
            PluginLogger.Instance().Debug("EPDM Analayze: finished reading used features.");
        }


        /// <summary>
        /// Returns the UTC time for a login-time string, or DateTime.MinValue if no pattern matches
        /// or conversion from _timeZone throws, for example for a local time inside a
        /// daylight-saving gap; exceptions are caught and logged here. A new DateTimeFormatInfo is
        /// culture-invariant, so AM/PM and month names are read in English. Example: "2018-05-25
        /// 05:48:18 PM" in a UTC+2 zone gives 15:48:18 UTC.
        /// </summary>
        private DateTime StringToDate(string date)
        {
            PluginLogger.Instance().DebugFormat("Starting to parse date {0}.", date);

            DateTime retVal = DateTime.MinValue;
            DateTimeFormatInfo dateFormatInfo = new DateTimeFormatInfo();

            try
            {
                DateTime parsedDate = DateTime.ParseExact(date, formats, dateFormatInfo, System.Globalization.DateTimeStyles.None);
                PluginLogger.Instance().DebugFormat("Parsing date string {0} to {1} completed  : . converting date to UTC time...", date, parsedDate);
                retVal = TimeZoneInfo.ConvertTimeToUtc(parsedDate, _timeZone);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(string.Format("Try parse current usage start time failed. date time:{0}  This usage will be ignored.", date), ex);
            }
            if (retVal.Equals(DateTime.MinValue))
            {
                PluginLogger.Instance().ErrorFormat("Try parse current date {0} failed.", date);
            }

            PluginLogger.Instance().DebugFormat("Date {0} formated successfully to utc date {1}", date, retVal.ToString());

            return retVal;
        }

        /// <summary>
        /// Groups the usage lines by license type, skipping the "status:" header. Every other line
        /// needs at least five ';'-separated fields in EPDMCommander's order: user, database, type,
        /// computer, time. Example: "user1;Vault;Viewer;PC01;2018-05-25 05:48:18 PM" adds user1 on
        /// PC01 under key "Viewer".
        /// </summary>
        private void GetUserTypeInUse(StreamReader output)
        {
            this.featureUserName = new Dictionary<string, List<EPDMDB>>();

            string line;
            while ((line = output.ReadLine()) != null)
            {
                if (line != "status:")
                {
                    List<EPDMDB> UserInUse;
                    string[] LicenseUseInfo = line.Split(';');
                    // The constructor takes user, computer, type and time, hence indexes 0, 3, 2
                    // and 4; the database field is not kept.
                    EPDMDB epdm_license = new EPDMDB(LicenseUseInfo[0], LicenseUseInfo[3], LicenseUseInfo[2],
                        LicenseUseInfo[4].Trim());

                    this.featureUserName.TryGetValue(epdm_license.LicenseType, out UserInUse);

                    if (UserInUse != null)
                    {
                        this.featureUserName[epdm_license.LicenseType].Add(epdm_license);
                    }
                    else
                    {
                        this.featureUserName.Add(epdm_license.LicenseType, new List<EPDMDB> { epdm_license });
                    }

                }
            }
        }
    }
}
