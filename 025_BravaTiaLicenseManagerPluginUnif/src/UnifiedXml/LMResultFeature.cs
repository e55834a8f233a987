/*
 * Binds one FEATURE element's XML attributes to a license-manager feature and derives extra state
 * in its setters. Setting the expiration text rebuilds a one-entry expiration list. Setting the
 * total copies it into Quantity, and into that entry's quantity while that is still zero. Setting
 * the checkout policy picks the duplicate grouping. Because of the zero check, the entry ends with
 * the total as its quantity whichever of the two attributes is read first.
 * LMUnifiedResult.ToLMResult uses the key built from five attributes to fold duplicate features
 * together, so Merge here only logs.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.UnifiedXml.UnifiedXml
{
    public class LMResultFeature : ILicenseManagerFeature
    {
        /// <summary>
        /// Raw exp_date_utc text as received; the parsed form lives only in ExpirationDates.
        /// </summary>
        private string _expDateUTC;
        private int _total;
        private string _checkoutPolicy;

        /// <summary>
        /// The checkout policy setter never runs when the attribute is absent, so this default
        /// covers that case.
        /// </summary>
        public LMResultFeature()
        {
            // default value
            DupGroup = FLEXlmDupGroup.UniqueBy_USER_HOST_DISPLAY;
        }

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("inuse")]
        public int NumberOfLicensesInUse { get; set; }

        [XmlAttribute("vendor")]
        public string Vendor { get; set; }

        [XmlAttribute("vendor_string")]
        public string VendorString { get; set; }

        [XmlAttribute("package_name")]
        public string PackageName { get; set; }

        [XmlAttribute("exp_date_utc")]
        public string ExpDateUTC
        {
            get => _expDateUTC;

            set
            {
                _expDateUTC = value;

                DateTime? expDateTime = null;
                // Null, empty and whitespace-only text all leave the date null, and an entry is
                // still created below.
                if (!string.IsNullOrEmpty(value) && value.Trim() != "")
                {
                    // The check trims and ignores case, so " Permanent " also maps to the
                    // permanent date.
                    if (value.Trim().ToLower() == "permanent")
                        expDateTime = Tools.PERMANENT_LICENSE_EXPIRATION_DATE;
                    else
                    {
                        // Text that fails to parse is logged and, like blank text, leaves a null
                        // date.
                        if (double.TryParse(value, out double dateDouble))
                            expDateTime = Tools.Num2Date(dateDouble, true);
                        else
                            PluginLogger.Instance().ErrorFormat(
                                "Expiration date should be number (msec since Jan 1st 1970), but instead '{0}' is received, ignore it", value);
                    }
                }

                // The list is replaced, not appended to. Its quantity is Total as it stands now,
                // which is 0 if total has not been read yet.
                ExpirationDates = new List<IExpirationDate>();
                ExpirationDates.Add(new FeatureExpirationDate { ExpirationDate = expDateTime, Quantity = Total });
            }
        }

        [XmlElement("USER")]
        public List<LicenseInUse> ActiveLicenses { get; set; }

        [XmlAttribute("total")]
        public int Total
        {
            get => _total;

            set
            {
                _total = value;
                Quantity = _total;
                // Only a zero quantity is patched. If exp_date_utc is read first while Total is 0
                // and total="5" comes next, the entry becomes 5. Later changes such as
                // ToLMResult's Total += leave a nonzero entry untouched.
                if (ExpirationDates != null && ExpirationDates.Count > 0 && ExpirationDates[0].Quantity == 0)
                    ExpirationDates[0].Quantity = _total;
            }
        }

        /// <summary>
        /// Separate from the public XML list; ToLMResult fills this one from it.
        /// </summary>
        [XmlIgnore]
        IList<ILicenseInUse> ILicenseManagerFeature.ActiveLicenses { get; set; }

        [XmlIgnore]
        IList<IReservedLicense> ILicenseManagerFeature.CurrentlyReservedLicenses { get; set; }

        [XmlAttribute("additional_key")]
        public string AdditionalKey { get; set; }

        [XmlIgnore]
        public string ErrorMessage { get; set; }

        [XmlIgnore]
        public IList<IExpirationDate> ExpirationDates { get; set; }

        [XmlIgnore]
        public int Quantity { get; set; }
 

        [XmlAttribute("version")]
        public string Version { get; set; }

        [XmlAttribute("checkout_policy")]
        public string CheckoutPolicy
        {
            get => _checkoutPolicy;

            set
            {
                _checkoutPolicy = value;
                if (string.IsNullOrWhiteSpace(value))
                {
                // default value
                    DupGroup = FLEXlmDupGroup.UniqueBy_USER_HOST_DISPLAY;
                    return;
                }

                FLEXlmDupGroup flxDupGroup = FLEXlmDupGroup.UniqueBy_USER_HOST_DISPLAY;
                // A recognised policy name is translated; unrecognised text keeps the default set
                // above.
                if (Enum.TryParse(_checkoutPolicy,out CheckoutPolicy lmxDupGroup))
                    flxDupGroup = lmxDupGroup.ToFLEXlmDupGroup();

                DupGroup = flxDupGroup;
            }
        }
        
        [XmlIgnore]
        public FLEXlmDupGroup? DupGroup { get; set; }
        
        [XmlAttribute("license_type")]
        public LicenseTypes LicenseType { get; set; }

        [XmlIgnore]
        public FeatureErrorType ErrorType { get; set; }

        public void HandleUnsupportedError(DateTime reportDate)
        {
            // Do nothing
        }

        /// <summary>
        /// Built afresh on every access from the current attributes, so changing any of them
        /// changes the key.
        /// </summary>
        [XmlIgnore]
        public LMResultFeatureKey Key => new LMResultFeatureKey(Name, Vendor, Version, AdditionalKey, LicenseType);

        [XmlAttribute("feature_kind")]
        public FeatureKind FeatureKind { get; set; }

        [XmlIgnore]
        public ILicenseManagerFeature ParentPackage { get; set; }

        [XmlAttribute("product_name")]
        public string ProductName { get; set; }

        [XmlAttribute("active")]
        public bool RequiresActiveAgent { get; set; }

        /// <summary>
        /// Features are combined in LMUnifiedResult.ToLMResult, so a call here only records an
        /// error.
        /// </summary>
        public void Merge(ILicenseManagerFeature other)
        {
            PluginLogger.Instance().ErrorFormat(
                "LMResultFeature.Merge should not be called !. [{0} & {1}]",
                GetKeyString(),
                other.GetKeyString());
        }

        public string GetKeyString()
        {
            return Key.ToString();
        }
    }
}
