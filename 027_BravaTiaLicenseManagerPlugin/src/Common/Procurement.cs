/*
 * Describes one procurement entry of a license: policy, dates, quantity, vendor and user info,
 * signatures, borrow and overdraft values, and a status. Status is the only property that raises
 * PropertyChanged, and only when its value actually changes. Equality compares every field except
 * SN, GetHashCode mixes the same fields, and Clone builds a new instance through the overridable
 * Init.
 */
using System;
using System.ComponentModel;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class Procurement : IProcurement, ICloneable, IEquatable<Procurement>,INotifyPropertyChanged
    {
        public FLEXlmLicensePolicy Policy { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int Quantity { get; set; }
        public DateTime? IssuingDate { get; set; }
        public DateTime? StartDate { get; set; }
        public string AssetInfo { get; set; }
        public string VendorInfo { get; set; }
        public string Notice { get; set; }
        public string Signature { get; set; }
        public string Sign2 { get; set; }
        public string Issuer { get; set; }
        public string SN { get; set; }
        public int Borrow { get; set; }
        public int Overdraft { get; set; }
        public string DistInfo { get; set; }
        public string UserInfo { get; set; }
        public string ComponentsInfo { get; set; }


        private ProcurementStatus _procurementStatus;
        public ProcurementStatus Status
        {
            get
            {
                return _procurementStatus;
            }
            set
            {
                // Assigning the current value again raises no event.
                if (value != _procurementStatus)
                {
                    _procurementStatus = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Checks for subscribers first, so with none attached nothing is raised.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Any object that is not a Procurement, null included, is unequal; otherwise the typed
        /// Equals decides.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is Procurement))
            {
                return false;
            }
            var other = obj as Procurement;
            return Equals(other);
        }

        public bool Equals(Procurement other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Fields are checked one after another, and the result turns false at the first
            // difference. Nullable dates are equal when both are null or both hold the same value,
            // and strings compare ordinally, with null equal only to null.
            var result = true;
            result = result && Policy.Equals(other.Policy);
            result = result && ExpirationDate.Equals(other.ExpirationDate);
            result = result && Quantity.Equals(other.Quantity);
            result = result && IssuingDate.Equals(other.IssuingDate);
            result = result && StartDate.Equals(other.StartDate);
            result = result && string.Equals(AssetInfo, other.AssetInfo);
            result = result && string.Equals(VendorInfo, other.VendorInfo);
            result = result && string.Equals(Notice, other.Notice);
            result = result && string.Equals(Signature, other.Signature);
            result = result && string.Equals(Sign2, other.Sign2);
            result = result && string.Equals(Issuer, other.Issuer);
            result = result && Borrow.Equals(other.Borrow);
            result = result && Overdraft.Equals(other.Overdraft);
            result = result && string.Equals(DistInfo, other.DistInfo);
            result = result && string.Equals(UserInfo, other.UserInfo);
            result = result && Status.Equals(other.Status);
            result = result && string.Equals(ComponentsInfo, other.ComponentsInfo);
            return result;
        }

        /// <summary>
        /// Mixes the same fields Equals checks, SN again left out, so equal procurements get equal
        /// hashes. Null and empty strings both contribute 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                // These are the 32-bit FNV offset basis and prime. Each step multiplies and then
                // XORs in one field, and the unchecked block lets the products wrap around instead
                // of throwing.
                const int prime = 16777619;
                const int seed = (int)2166136261;
                var hashcode = seed;
                hashcode *= prime;
                hashcode = hashcode ^ Policy.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ ExpirationDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Quantity.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ IssuingDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ StartDate.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(AssetInfo) ? 0 : AssetInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(VendorInfo) ? 0 : VendorInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(Notice) ? 0 : Notice.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(ComponentsInfo) ? 0 : ComponentsInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ Quantity.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(Signature) ? 0 : Signature.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(Sign2) ? 0 : Sign2.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(Issuer) ? 0 : Issuer.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ Borrow.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Overdraft.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(DistInfo) ? 0 : DistInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (string.IsNullOrEmpty(UserInfo) ? 0 : UserInfo.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ Status.GetHashCode();
                return hashcode;
            }
        }

        /// <summary>
        /// Copies every property from another instance, SN included. Status goes through its
        /// setter, so it raises PropertyChanged only if this object already has subscribers and the
        /// value differs.
        /// </summary>
        protected virtual void Init(Procurement copyFrom)
        {
            AssetInfo = copyFrom.AssetInfo;
            Borrow = copyFrom.Borrow;
            DistInfo = copyFrom.DistInfo;
            ExpirationDate = copyFrom.ExpirationDate;
            Issuer = copyFrom.Issuer;
            IssuingDate = copyFrom.IssuingDate;
            Notice = copyFrom.Notice;
            Overdraft = copyFrom.Overdraft;
            Policy = copyFrom.Policy;
            Quantity = copyFrom.Quantity;
            Sign2 = copyFrom.Sign2;
            Signature = copyFrom.Signature;
            SN = copyFrom.SN;
            StartDate = copyFrom.StartDate;
            Status = copyFrom.Status;
            UserInfo = copyFrom.UserInfo;
            VendorInfo = copyFrom.VendorInfo;
            ComponentsInfo = copyFrom.ComponentsInfo;
        }
        /// <summary>
        /// Creates a plain Procurement, so a copy has a derived type only if that derived class
        /// overrides Clone. Event subscribers are not carried over to the copy.
        /// </summary>
        public virtual object Clone()
        {
            var t = new Procurement();
            t.Init(this);
            return t;
        }
    }
}
