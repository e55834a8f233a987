/*
 * Holds one license log event (check-out, check-in or denial) with its feature, user, server and
 * denial details. The copy constructor duplicates another ILogAction field by field, and
 * DenialErrorMsg is limited to 100 characters. CreateSeriesNo produces new identifiers, and
 * ToString writes out every public property by reflection.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// In the debugger, shows feature, vendor, user, action type and time string as one
    /// colon-separated line.
    /// </summary>
    [DebuggerDisplay("{FeatureName}:{Vendor}:{UserName}:{ActionType}:{ActionTimeStr}")]
    public class LogAction : ILogAction
    {
        /// <summary>
        /// These are the three strings ActionType is expected to hold.
        /// </summary>
        public static string OUT = "OUT";
        public static string IN = "IN";
        public static string DENIED = "DENIED";

        /// <summary>
        /// A new action counts one license until NumOfLicenses is changed.
        /// </summary>
        public LogAction()
        {
            NumOfLicenses = 1;
        }

        /// <summary>
        /// Does not run the default constructor, so NumOfLicenses comes from the source.
        /// SubFeatureName, Value and SeriesNo are not copied and keep their defaults.
        /// </summary>
        public LogAction(ILogAction logAction)
        {
            ActionTimeStr = logAction.ActionTimeStr;
            ActionTimeUtc = logAction.ActionTimeUtc;
            ActionType = logAction.ActionType;
            DenialErrorMsg = logAction.DenialErrorMsg;
            DenialMajorErr = logAction.DenialMajorErr;
            DenialMinorErr = logAction.DenialMinorErr;
            DenialType = logAction.DenialType;
            DenialCategory = logAction.DenialCategory;
            FeatureName = logAction.FeatureName;
            FeatureVersion = logAction.FeatureVersion;
            IsFalseDenial = logAction.IsFalseDenial;
            IsOffline = logAction.IsOffline;
            LicsrvHostName = logAction.LicsrvHostName;
            LicsrvPort = logAction.LicsrvPort;
            LicsrvTimestamp = logAction.LicsrvTimestamp;
            NumOfLicenses = logAction.NumOfLicenses;
            Product = logAction.Product;
            UserName = logAction.UserName;
            Vendor = logAction.Vendor;
            WorkstationName = logAction.WorkstationName;
        }

        public string ActionTimeStr { get; set; }
        public DateTime ActionTimeUtc { get; set; }
        public string ActionType { get; set; }   // valid values: OUT or IN or DENIED
        public string Product { get; set; }
        public string FeatureName { get; set; }
        public string SubFeatureName { get; set; }
        public string FeatureVersion { get; set; }
        public char IsOffline { get; set; }
        public string LicsrvHostName { get; set; }
        public int LicsrvPort { get; set; }
        public DateTime LicsrvTimestamp { get; set; }
        public int NumOfLicenses { get; set; }
        public string UserName { get; set; }
        public OutInValue Value { get; set; }
        public string Vendor { get; set; }
        public string WorkstationName { get; set; }

        private string _denialErrorMsg;
        public string DenialErrorMsg
        {
            get
            {
                return _denialErrorMsg;
            }
            set
            {
                // Longer messages are cut to their first 100 characters, and null or shorter
                // values are stored as given. The copy constructor also goes through this rule.
                if (null != value && value.Length > 100)
                    _denialErrorMsg = value.Substring(0, 100);
                else
                    _denialErrorMsg = value;
            }
        }

        public char IsFalseDenial { get; set; }

        public int DenialMajorErr { get; set; }

        public int DenialMinorErr { get; set; }

        public string SeriesNo { get; set; }

        public DenialType DenialType { get; set; }

        public DenialCategory DenialCategory { get; set; }

        /// <summary>
        /// Returns a new GUID as 32 hex digits without hyphens, so each call gives a different
        /// value.
        /// </summary>
        public static string CreateSeriesNo()
        {
            return Guid.NewGuid().ToString("N");
        }

        #region Overrides of Object

        /// <summary>
        /// Filled on the first ToString call and reused afterwards by this instance.
        /// </summary>
        private PropertyInfo[] _propertyInfos = null;
        public override string ToString()
        {
            if (_propertyInfos == null)
                _propertyInfos = this.GetType().GetProperties();

            StringBuilder sb = new StringBuilder();
            foreach (var pi in _propertyInfos)
            {
                // Each property is written as "Name: value ", in the order GetProperties returns
                // them, and a null value prints as "(null) ".
                object value = pi.GetValue(this, null) ?? "(null) ";
                sb.Append(pi.Name + ": " + value.ToString() + " ");
            }
            return sb.ToString();
        }



        #endregion
    }
}
