/*
 * Holds one denial event as a flat record: the constructor copies user, workstation, time, error
 * codes, type, category, status and license count from a denial log action, and takes feature
 * identity from the parent license when one is given, otherwise from the action itself. ToString
 * dumps every public property by reflection, caching the property list on first use.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Enums;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Denial information built from a denial log action and its parent license.
    /// </summary>
    public class CompletionDenial : IDenialFeatureInfo
    {
        public DenialStatus? Status { get; set; }

        public string DenialUser { get; set; }

        public string WorkstationName { get; set; }

        /// <summary>
        /// Time of action converted to utc.
        /// </summary>
        public DateTime ActionTimeUtc { get; set; }

        public string DenialErrorMsg { get; set; }

        public char IsFalseDenial { get; set; }

        public int DenialMajorErr { get; set; }

        public int DenialMinorErr { get; set; }

        public DenialType DenialType { get; set; }

        public DenialCategory DenialCategory { get; set; }

        public string FeatureName { get; set; }

        public string SeriesNo { get; set; }

        public string Vendor { get; set; }

        public int NumOfLicenses { get; set; }

        public virtual string Version { get; set; }

        public virtual LicenseTypes? LicenseType { get; set; }

        public virtual string AdditionalKey { get; set; }

        /// <summary>
        /// The optional parentLicense decides where feature identity comes from; without it,
        /// LicenseType, Version and AdditionalKey stay null and only FeatureName and Vendor are
        /// filled from the action.
        /// </summary>
        public CompletionDenial(ILogAction denialAction, DenialStatus denialStatus, License parentLicense = null)
        {
            if (parentLicense != null)
            {
                InitLicenseProperties(parentLicense);
            }
            else
            {
                FeatureName = denialAction.FeatureName;
                Vendor = denialAction.Vendor;
            }

            // These fields come from the action in both branches, so a parent license never
            // overrides the series number, user, timing or error details of the denial.
            SeriesNo = denialAction.SeriesNo;
            WorkstationName = denialAction.WorkstationName;
            DenialUser = denialAction.UserName;
            ActionTimeUtc = denialAction.ActionTimeUtc;
            DenialErrorMsg = denialAction.DenialErrorMsg;
            DenialMajorErr = denialAction.DenialMajorErr;
            DenialMinorErr = denialAction.DenialMinorErr;
            IsFalseDenial = denialAction.IsFalseDenial;
            DenialType = denialAction.DenialType;
            DenialCategory = denialAction.DenialCategory;
            Status = denialStatus;
            NumOfLicenses = denialAction.NumOfLicenses;
        }

        void InitLicenseProperties(License parentLicense)
        {
            FeatureName = parentLicense.Name;
            Vendor = parentLicense.Vendor;
            LicenseType = parentLicense.LicenseType;
            Version = parentLicense.Version;
            AdditionalKey = parentLicense.AdditionalKey;
        }

        /// <summary>
        /// Filled lazily by ToString and reused afterwards; since GetType() is used, an instance of
        /// a derived type lists that type's public properties.
        /// </summary>
        private PropertyInfo[] _propertyInfos = null;

        public override string ToString()
        {
            if (_propertyInfos == null)
            {
                _propertyInfos = this.GetType().GetProperties();
            }

            StringBuilder sb = new StringBuilder();
            foreach (PropertyInfo info in _propertyInfos)
            {
                // Null property values print as "(null)", so the output reads like "DenialUser:
                // (null)  Vendor: v1 " with spaces between entries.
                var value = info.GetValue(this, null) ?? "(null) ";
                sb.Append(info.Name + ": " + value.ToString() + " ");
            }

            return sb.ToString();
        }
    }
}
