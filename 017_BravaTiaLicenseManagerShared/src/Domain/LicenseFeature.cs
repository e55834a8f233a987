/*
 * One feature entry of a license file, serialized as a PROCUREMENT element. It adds quantity,
 * policy and remarks to the shared fields of BaseLicenseClass. GetFeatureTextForEncryption joins
 * all of these fields into one lower-case string, optionally prefixed by a MAC address; because it
 * is protected, only subclasses can call it.
 */
using BravaTia.LicenseManager.Shared.Enums;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;


namespace BravaTia.LicenseManager.Shared.Domain
{
    /// <summary>
    /// Represents a single Feature within <b>LicenseFile</b> with it's corresponding parameters
    /// </summary>    
    [XmlRoot("PROCUREMENT")]
    public class LicenseFeature : BaseLicenseClass, ILicenseFeature
    {
        #region fields

        /// <summary>
        /// Quantity value that stands for an unlimited number of licenses.
        /// </summary>
        public const int UNLIMITED_LICENSES_VALUE = -1;

        protected int _quantity;
        protected FeaturePolicies _policy;
        protected string _remarks;

        #endregion



        #region properties

        [XmlAttribute("quantity")]
        public int Quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        [XmlAttribute("policy")]
        public FeaturePolicies Policy
        {
            get
            {
                return _policy;
            }
            set
            {
                _policy = value;
            }
        }

        [XmlAttribute("remarks")]
        public string Remarks
        {
            get { return _remarks; }
            set { _remarks = value; }
        }

        #endregion


        /// <summary>
        /// The field order is fixed: MAC, name, version, vendor, value, quantity, expiry, policy,
        /// issue date. Changing that order or the date format changes every string this method
        /// produces. Example: with no MAC, name Edit, version 2.0, vendor Vnd, no value, quantity 5
        /// and policy increment, the result is edit2.0vnd5, followed by the expiry date, then
        /// increment, then the issue date.
        /// </summary>
        protected string GetFeatureTextForEncryption(string macAddress)
        {
            StringBuilder strBuilder = new StringBuilder();
            if (!String.IsNullOrWhiteSpace(macAddress))
            {
                strBuilder.Append(macAddress);
            }
            strBuilder.Append(this._name);
            strBuilder.Append(this._version);
            strBuilder.Append(this._vendorName);
            if (!String.IsNullOrWhiteSpace(this._value))
            {
                strBuilder.Append(this._value);
            }
            strBuilder.Append(this._quantity);
            strBuilder.Append(this._expirationDate.ToString("yyyy-MM-dd"));
            strBuilder.Append(this._policy.ToString());
            strBuilder.Append(this._dateIssued.ToString("yyyy-MM-dd"));
            return strBuilder.ToString().ToLower();
        }
    }
}
