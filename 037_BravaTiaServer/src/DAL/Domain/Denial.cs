/*
 * Records one license denial with its feature, host, workstation, user and error details, built
 * from one of three inputs: a plugin log action, a completion record or an uploader record. The
 * log-action path first copies the shared fields through the private constructor and then adds
 * user, host, server and version. The other two paths copy their fields directly. Status is
 * derived from the IsFalseDenial character in the log-action and completion paths and is left null
 * in the uploader path. The virtual members and the protected parameterless constructor let
 * NHibernate, which other classes in this namespace use, map and proxy the class.
 */
using System;
using BravaTia.Server.Enums;
using BravaTia.Server.Logic;
using LicenseUsageLogic = BravaTia.Server.Logic.LicenseUsageLogic;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.Server.DAL.Domain
{
    public class Denial : IDenialFeatureInfo
    {
        public virtual int DenialID { get; set; }
        private DateTime _denialHourDate;
        private DateTime _denialWeekDate;
        private DateTime _denialMonthDate;
        private int _numOfLicenses;

        /// <summary>
        /// Parameterless constructor for the ORM to materialize rows; it leaves every property at
        /// its default.
        /// </summary>
        protected Denial() { }
        /// <summary>
        /// Copies only the fields common to every plugin log action. Version, host, server and user
        /// are left for the public constructor that chains here.
        /// </summary>
        private Denial(LogAction pluginDenial)
        {
            SeriesNo = pluginDenial.SeriesNo;
            Vendor = pluginDenial.Vendor;
            WorkstationName = pluginDenial.WorkstationName;
            FeatureName = pluginDenial.FeatureName;
            ActionTimeUtc = pluginDenial.ActionTimeUtc;
            DenialErrorMsg = pluginDenial.DenialErrorMsg;
            DenialMajorErr = pluginDenial.DenialMajorErr;
            DenialMinorErr = pluginDenial.DenialMinorErr;
            IsFalseDenial = pluginDenial.IsFalseDenial;
            DenialType = pluginDenial.DenialType;
            DenialCategory = pluginDenial.DenialCategory;
            NumOfLicenses = pluginDenial.NumOfLicenses;
        }

        /// <summary>
        /// Chains to the private constructor, then takes Version from action.FeatureVersion and the
        /// host name and port from parentHost. user must be non-null because its DefaultGroup is
        /// read immediately.
        /// </summary>
        public Denial(LogAction action, User user, LMHost parentHost, LicenseServer licSrv) : this(action)
        {
            DenialUser = user;
            DenialUserGroup = user.DefaultGroup;
            LMHostName = parentHost.Hostname;
            LMPortNumber = parentHost.Port;
            FeatureName = action.FeatureName;
            Vendor = action.Vendor;
            Version = action.FeatureVersion;
            LicenseServer = licSrv;
            // Only the character '1' marks a false denial; '0', a blank or any other character
            // yields TrueDenial.
            if (action.IsFalseDenial == '1')
                Status = DenialStatus.FalseDenial;
            else
                Status = DenialStatus.TrueDenial;
            NumOfLicenses = action.NumOfLicenses;
        }

        /// <summary>
        /// Copies every field straight from the completion item, including Version, AdditionalKey
        /// and LicenseType. denialUser must be non-null because its DefaultGroup is read.
        /// </summary>
        public Denial(LicenseUsageLogic.CompletionDenial item, LMHost denilasHost, User denialUser, LicenseServer licenseServer)
        {
            SeriesNo = item.SeriesNo;
            Vendor = item.Vendor;
            WorkstationName = item.WorkstationName;
            FeatureName = item.FeatureName;
            Version = item.Version;
            AdditionalKey = item.AdditionalKey;
            LicenseType = item.LicenseType;
            ActionTimeUtc = item.ActionTimeUtc;
            DenialErrorMsg = item.DenialErrorMsg;
            DenialMajorErr = item.DenialMajorErr;
            DenialMinorErr = item.DenialMinorErr;
            IsFalseDenial = item.IsFalseDenial;
            DenialType = item.DenialType;
            DenialCategory = item.DenialCategory;
            Status = item.Status;
            LMHostName = denilasHost.Hostname;
            LMPortNumber = denilasHost.Port;
            LicenseServer = licenseServer;
            DenialUser = denialUser;
            DenialUserGroup = denialUser.DefaultGroup;
            NumOfLicenses = item.NumOfLicenses;
            // The final Status comes from IsFalseDenial: '1' gives FalseDenial and anything else
            // gives TrueDenial.
            if (item.IsFalseDenial == '1')
                Status = DenialStatus.FalseDenial;
            else
                Status = DenialStatus.TrueDenial;
        }
        
        /// <summary>
        /// Builds a denial reported by the uploader. The feature identity (name, vendor, version,
        /// type and key) comes from the matched license rather than the item, and IsFalseDenial is
        /// fixed at '0'. Status, DenialUser, DenialUserGroup, SeriesNo and the error codes are not
        /// set, so Status stays null and the codes stay 0.
        /// </summary>
        public Denial(LicenseUsageLogic.UploaderDenial item, LMHost denilasHost, LicenseServer licenseServer, License license)
        {
            WorkstationName = item.WorkstationName;
            ActionTimeUtc = item.DenialTime;
            DenialErrorMsg = item.ErrorMsg;
            IsFalseDenial = '0';
            DenialType = item.DenialType;
            LMHostName = denilasHost.Hostname;
            LMPortNumber = denilasHost.Port;
            NumOfLicenses = item.NumOfLicenses;
            LicenseServer = licenseServer;
            FeatureName = license.Name;
            Vendor = license.Vendor;
            Version = license.Version;
            LicenseType = license.LicenseType;
            AdditionalKey = license.AdditionalKey;
        }

        /// <summary>
        /// None of the constructors here set the hour, week or month bucket dates. They stay at
        /// DateTime.MinValue until they are assigned or loaded from storage.
        /// </summary>
        public virtual DateTime DenialHourDateUTC
        {
            get { return _denialHourDate; }
            set { _denialHourDate = value; }
        }

        public virtual DateTime DenialWeekDateUTC
        {
            get { return _denialWeekDate; }
            set { _denialWeekDate = value; }
        }

        public virtual DateTime DenialMonthDateUTC
        {
            get { return _denialMonthDate; }
            set { _denialMonthDate = value; }
        }

        public virtual int NumOfLicenses
        {
            get { return _numOfLicenses; }
            set { _numOfLicenses = value; }
        }

        public virtual DenialStatus? Status { get; set; }
        public virtual User DenialUser { get; set; }
        public virtual Group DenialUserGroup { get; set; }
        public virtual LicenseServer LicenseServer { get; set; }
        public virtual string LMHostName { get; set; }
        public virtual int LMPortNumber { get; set; }
        public virtual string WorkstationName { get; set; }
        public virtual DateTime ActionTimeUtc { get; set; }
        public virtual string DenialErrorMsg { get; set; }
        public virtual char IsFalseDenial { get; set; }
        public virtual int DenialMajorErr { get; set; }
        public virtual int DenialMinorErr { get; set; }
        public virtual DenialType DenialType { get; set; }
        public virtual DenialCategory DenialCategory { get; set; }
        public virtual string SeriesNo { get; set; }
        public virtual int DenialHourInDayUTC { get; set; }
        public virtual string FeatureName { get; set; }
        public virtual string Vendor { get; set; }
        public virtual string Version { get; set; }

        public virtual LicenseTypes? LicenseType { get; set; }
        public virtual string AdditionalKey { get; set; }

        /// <summary>
        /// The format placeholders are numbered out of order against a fixed argument list. When
        /// adding a field, append it to the end of the argument list and reference its new index. A
        /// missing user or group prints the literal "null" rather than throwing.
        /// </summary>
        public override string ToString()
        {
            return string.Format("(Action time: {8}. Feature: {6}. Vendor: {7}. Workstation: {4}. User: {3}. Group: {10}. Error Message: {0}. Error Code: ({1},{2})). Series No: {5}. Denial type: {9} ", DenialErrorMsg, DenialMajorErr, DenialMinorErr, DenialUser != null ? DenialUser.UserName : "null", WorkstationName, SeriesNo, FeatureName, Vendor, ActionTimeUtc, DenialType.ToString(), DenialUserGroup != null ? DenialUserGroup.GroupName : "null");
        }
    }
}
