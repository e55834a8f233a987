/*
 * Vendor-defined entry of a license file, which adds a read-only master ID to the shared fields of
 * BaseLicenseClass.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;


namespace BravaTia.LicenseManager.Shared.Domain
{
    /// <summary>
    /// Represent single vendor defined parameters within <b>LicenseFile</b> with it's corresponding parameters
    /// </summary>
    public class VendorDefined : BaseLicenseClass, IVendorDefined
    {

        #region fields

        protected string _masterID;

        #endregion

        #region properties
        /// <summary>
        /// Has no setter; its value changes only through the protected field, so subclasses must
        /// assign it.
        /// </summary>
        public string MasterID
        {
            get { return _masterID; }
        }
        #endregion

        /// <summary>
        /// Builds the same kind of lower-case string as the feature version, but without quantity
        /// or policy and with the master ID last; a null value or a null master ID appends nothing.
        /// </summary>
        protected string GetVendorTextForEncryption(string macAddress)
        {
            StringBuilder strBuilder = new StringBuilder();

            if (!String.IsNullOrEmpty(macAddress))
            {
                strBuilder.Append(macAddress);
            }

            strBuilder.Append(this._name);
            strBuilder.Append(this._version);
            strBuilder.Append(this._vendorName);
            strBuilder.Append(this._value);
            strBuilder.Append(this._expirationDate.ToString("yyyy-MM-dd"));
            strBuilder.Append(this._dateIssued.ToString("yyyy-MM-dd"));
            strBuilder.Append(_masterID);

            return strBuilder.ToString().ToLowerInvariant();
        }
    }
}
