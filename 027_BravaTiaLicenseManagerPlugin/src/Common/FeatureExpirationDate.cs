/*
 * Stores one expiration entry with quantity, issuing date, serial and vendor info, keeping the
 * expiration time only to whole seconds. Equality and hashing both cover all five values, so equal
 * entries hash alike.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class FeatureExpirationDate : IExpirationDate
    {
        private DateTime? _expirationDate = null;
        public DateTime? ExpirationDate 
        {
            get 
            {
                return _expirationDate;            
            }
            // Drops the sub-second ticks and keeps the DateTimeKind, so 10:15:30.750 becomes
            // 10:15:30 and two times within the same second compare equal. Assigning null is
            // ignored and leaves the previous date in place.
            set
            {
                if (value.HasValue)
                {
                    var v = value.Value;
                    _expirationDate = new DateTime(v.Ticks - (v.Ticks % TimeSpan.TicksPerSecond), v.Kind);
                }
            }
        }

        public int Quantity { get; set; }

        public DateTime? IssuingDate { get; set; }

        public string SN { get; set; }

        public string VendorInfo { get; set; }

        public override string ToString()
        {
            return string.Format("Procurement  ExpirationDate: {0}, Quantity: {1}, IssuingDate: {2}, SN: {3}, VendorInfo: {4}", _expirationDate, Quantity, IssuingDate, SN, VendorInfo);
            
        }

        /// <summary>
        /// The nullable dates use lifted ==, so two nulls are equal and null never equals a date;
        /// strings compare ordinally.
        /// </summary>
        public override bool Equals(object other)
        {
            if (other == null || !(other is FeatureExpirationDate))
            {
                return false;
            }

            var otherExpDate = (FeatureExpirationDate)other;
            return this.ExpirationDate == otherExpDate.ExpirationDate && 
                   this.SN == otherExpDate.SN &&
                   this.Quantity == otherExpDate.Quantity &&
                   this.IssuingDate == otherExpDate.IssuingDate &&
                   this.VendorInfo == otherExpDate.VendorInfo;
        }

        /// <summary>
        /// A null and an empty SN or VendorInfo hash alike, while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619 ^ Quantity.GetHashCode();
                hash = hash * 16777619 ^ (ExpirationDate == null ? 0 : ExpirationDate.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(SN) ? 0 : SN.GetHashCode());
                hash = hash * 16777619 ^ (IssuingDate == null ? 0 : IssuingDate.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(VendorInfo) ? 0 : VendorInfo.GetHashCode());
            }

            return hash;
        }
    }
}
