/*
 * One procurement record for a license: its policy, issue, start and expiry dates, quantity, date
 * range and vendor text fields. Each text property tagged with StringLength goes through
 * ValidateValue on assignment. ValidateValue reads the attribute by reflection and cuts the value
 * to its Len. ExpirationDate drops sub-second precision on assignment. IssuingDateComparer orders
 * procurements by issue date, newest first.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.DAL.Domain
{
    public class LicenseProcurement
    {
        private DateTime? _expirationDate;
        private string _vendorInfo;
        private string _notice;
        private string _sign;
        private string _sign2;
        private string _issuer;
        private string _sn;
        private string _assetInfo;
        private string _distInfo;
        private string _userInfo;
        public virtual int ID { get; set; }
        public virtual License ParentLicense { get; set; }
        public virtual FLEXlmLicensePolicy Policy { get; set; }
        public virtual DateTime? Issued { get; set; }
        public virtual DateTime? StartDate { get; set; }

        public virtual DateTime? ExpirationDate
        {
            get { return _expirationDate; }
            set
            {
                if (value != null)
                {
                    var dateTime = (DateTime) value;
                    // зануляем миллисекунды, см. OLMAS-122
                    _expirationDate = new DateTime(dateTime.Ticks - (dateTime.Ticks % 10000000), dateTime.Kind);
                }
                else
                {
                    _expirationDate = null;
                }
            }
        }

        public virtual int Quantity { get; set; }
        public virtual DateTime DateFromUTC { get; set; }
        public virtual DateTime? DateToUTC { get; set; }

        /// <summary>
        /// ValidateValue truncates to this limit. The name string each setter passes must match the
        /// property's own name, or the lookup finds nothing.
        /// </summary>
        [StringLength(1000)]
        public virtual string VendorInfo
        {
            get { return _vendorInfo; }
            set { _vendorInfo = ValidateValue("VendorInfo", value); }
        }

        [StringLength(1000)]
        public virtual string Notice
        {
            get { return _notice; }
            set { _notice = ValidateValue("Notice", value); }
        }

        [StringLength(250)]
        public virtual string Sign
        {
            get { return _sign; }
            set { _sign = ValidateValue("Sign", value); }
        }

        [StringLength(250)]
        public virtual string Sign2
        {
            get { return _sign2; }
            set { _sign2 = ValidateValue("Sign2", value); }
        }

        [StringLength(1000)]
        public virtual string Issuer
        {
            get { return _issuer; }
            set { _issuer = ValidateValue("Issuer", value); }
        }

        [StringLength(50)]
        public virtual string SN
        {
            get { return _sn; }
            set { _sn = ValidateValue("SN", value); }
        }

        public virtual int Borrow { get; set; }
        public virtual int Overdraft { get; set; }
        /// <summary>
        /// ComponentsInfo has no StringLength and is stored untouched.
        /// </summary>
        public virtual string ComponentsInfo { get; set; }

        [StringLength(100)]
        public virtual string AssetInfo
        {
            get { return _assetInfo; }
            set { _assetInfo = ValidateValue("AssetInfo", value); }
        }

        [StringLength(1000)]
        public virtual string DistInfo
        {
            get { return _distInfo; }
            set { _distInfo = ValidateValue("DistInfo", value); }
        }

        [StringLength(1000)]
        public virtual string UserInfo
        {
            get { return _userInfo; }
            set { _userInfo = ValidateValue("UserInfo", value); }
        }

        /// <summary>
        /// Null is returned unchanged. Otherwise the named property is looked up on the runtime
        /// type, and if it carries StringLength, only the first Len characters are kept; for
        /// example, a 60-character SN is cut to 50. A name that matches no property, or any
        /// reflection error, lands in the catch and returns the value untouched.
        /// </summary>
        private string ValidateValue(string propertyName, string propertyValue)
        {
            if (propertyValue == null)
            {
                return propertyValue;
            }
            string output = propertyValue;

            try
            {
                var info = GetType().GetProperty(propertyName);
                if (Attribute.IsDefined(info, typeof (StringLengthAttribute)))
                {
                    var lengths = (StringLengthAttribute[]) info.GetCustomAttributes(typeof (StringLengthAttribute), false);
                    if (lengths.Length > 0)
                    {
                        StringLengthAttribute lengthAttribute = lengths[0];
                        int maxLength = lengthAttribute.Len;
                        if (propertyValue != null)
                        {
                            if (propertyValue.Length > maxLength)
                            {
                                output = propertyValue.Substring(0, maxLength);
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                output = propertyValue;
            }

            return output;
        }

        public virtual ProcurementStatus Status { get; set; }
    }

    /// <summary>
    /// Sorts by issue date, newest first, with missing dates last. For example, a later date, an
    /// earlier date and null sort in that order.
    /// </summary>
    public class IssuingDateComparer : IComparer<LicenseProcurement>
    {
        public int Compare(LicenseProcurement x, LicenseProcurement y)
        {
            if (x.Issued == null)
            {
                if (y.Issued == null)
                {
                    // If x is null and y is null, they're
                    // equal. 
                    return 0;
                }

                // An x without a date sorts after a y that has one.
                return 1;
            }

            if (y.Issued == null)
            {
                // If x is not null and y is null, x is 
                // less than y.
                return -1;
            }


            // A later issue date returns -1 and puts x ahead of y. Equal dates return 0, and an
            // earlier date returns 1.
            if (x.Issued > y.Issued)
            {
                return -1;
            }

            return x.Issued == y.Issued ? 0 : 1;
        }
    }
}
