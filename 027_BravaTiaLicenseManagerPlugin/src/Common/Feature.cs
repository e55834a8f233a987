/*
 * Models a license feature whose Quantity is derived from its procurements. The constructor swaps
 * the backing list for an ObservableCollection. Each add or remove then subscribes or unsubscribes
 * that procurement's PropertyChanged and recomputes the quantity, and later edits to a procurement
 * recompute it too. Quantity can be set directly only while there are no procurements. Equality
 * combines FeatureKeyComparer's identity fields with quantity, product name, sort order, creation
 * source and the procurement set. Clone deep-copies through the overridable
 * FetchValuesToNewFeature.
 */
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class Feature : IFeature, ICloneable, IEquatable<Feature>
    {
        private int _quantity;
        private IList<IProcurement> _procurements = new List<IProcurement>();

        public Feature()
        {
            // The Procurements setter only clears and refills this instance, so the subscription
            // made here lasts for the object's lifetime.
            var obsColl = new ObservableCollection<IProcurement>();
            obsColl.CollectionChanged += Procurements_CollectionChanged;

            _procurements = obsColl;
        }

        /// <summary>
        /// Items are cast to the concrete Procurement class, so any other IProcurement
        /// implementation in the collection throws InvalidCastException here. Any action other than
        /// Add or Remove, such as the Reset raised by Clear, only reaches the recompute.
        /// </summary>
        private void Procurements_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Remove)
            {
                foreach (Procurement p in e.OldItems)
                {
                    p.PropertyChanged -= ProcurementChanged;
                }
            }
            else if (e.Action == NotifyCollectionChangedAction.Add)
            {
                foreach (Procurement p in e.NewItems)
                {
                    p.PropertyChanged += ProcurementChanged;
                }
            }

            ComputeQuantity();
        }

        private void ProcurementChanged(object sender, PropertyChangedEventArgs e)
        {
            ComputeQuantity();
        }

        /// <summary>
        /// A procurement with quantity -99 overrides everything and sets _quantity to -99.
        /// Otherwise only Valid procurements are summed: Valid 5 and 3 plus a non-Valid 10 gives 8.
        /// With no procurements _quantity is left as it was, which keeps a value set through the
        /// Quantity setter.
        /// </summary>
        protected void ComputeQuantity()
        {
            if (Procurements != null && Procurements.Count > 0)
            {
                if (Procurements.Any(p => (p.Quantity == -99)))
                {
                    _quantity = -99;
                }
                else
                {
                    _quantity = Procurements.Where(p => p.Status == ProcurementStatus.Valid).Sum(p => p.Quantity);
                }
            }
        }

        public int? BaseQuantity { get; set; }

        public FLEXlmDupGroup? DupGroup { get; set; }

        public FLEXlmDupGroup? SuiteDupGroup { get; set; }

        public string FeatureName { get; set; }

        public string HostIDs { get; set; }

        public bool IsTokenBased { get; set; }

        public LicenseTypes LicenseType { get; set; }

        public int? NumOfTokens { get; set; }

        public IList<IProcurement> Procurements
        {
            get { return _procurements; }
            set
            {
                // Refills the existing observable collection instead of replacing it, so each Add
                // raises CollectionChanged, subscribes the item and recomputes the quantity. A
                // null value throws in the foreach after the clear.
                _procurements?.Clear();

                foreach (var f in value)
                {
                    _procurements.Add(f);
                }
            }
        }

        public int? SortOrder { get; set; }

        public string Vendor { get; set; }

        public string VendorString { get; set; }

        public string Version { get; set; }

        public string AdditionalKey { get; set; }

        /// <summary>
        /// Is used to set simulated quantities only
        /// </summary>
        public int Quantity
        {
            get
            {
                return _quantity;
            }
            // Throws once any procurement exists, since from then on the value comes from
            // ComputeQuantity.
            set
            {
                if (Procurements == null || Procurements.Count == 0)
                {
                    _quantity = value;
                }
                else
                {
                    throw new Exception("Can't set quantity");
                }
            }
        }

        public IFeature ParentPackageFeature { get; set; }

        public FeatureKind FeatureKind { get; set; }
        public LicenseCreationSource CreationSource { get; set; }

        public string ProductName { get; set; }

        public bool RequiresActiveAgent { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is Feature))
            {
                return false;
            }

            Feature other = obj as Feature;

            return this.Equals(other);
        }

        /// <summary>
        /// Starts with FeatureKeyComparer, which returns false for a null other, so the later
        /// dereferences of other are only reached with a non-null argument. The procurement check
        /// needs equal counts and an empty Except, which works on distinct items by the
        /// procurements' own equality. For example, {a, a, b} against {a, b, b} has equal counts
        /// and nothing left after Except, so the two count as equal.
        /// </summary>
        public virtual bool Equals(Feature other)
        {
            bool isEqual = new FeatureKeyComparer().Equals(this, other);

            if (!isEqual)
            {
                return false;
            }

            if ((Procurements == null && other.Procurements != null) || (Procurements != null && other.Procurements == null))
            {
                return false;
            }

            if ((ProductName == null && other.ProductName != null) || (ProductName != null && other.ProductName == null))
            {
                return false;
            }

            isEqual = isEqual && BaseQuantity.Equals(other.BaseQuantity);
            isEqual = isEqual && Quantity == other.Quantity;
            isEqual = isEqual && (ProductName == null && other.ProductName == null || ProductName.Equals(other.ProductName));
            isEqual = isEqual && SortOrder.Equals(other.SortOrder);
            isEqual = isEqual && this.CreationSource == other.CreationSource;
            
            if (isEqual && Procurements != null && other.Procurements != null)
            {
                isEqual = isEqual &&
                          Procurements.Count == other.Procurements.Count &&
                          (Procurements.Except(other.Procurements).Count() == 0)
                          ;
            }

            return isEqual;
        }

        /// <summary>
        /// FNV-1 style multiply-then-xor over the fields, where null and empty strings contribute
        /// 0. Quantity is part of the hash, so adding, removing or editing a procurement changes
        /// it. A Feature used as a dictionary or set key must not change while it is stored.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619 ^ BaseQuantity.GetHashCode();
                hash = hash * 16777619 ^ DupGroup.GetHashCode();
                hash = hash * 16777619 ^ SuiteDupGroup.GetHashCode();
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(FeatureName) ? 0 : FeatureName.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(HostIDs) ? 0 : HostIDs.GetHashCode());
                hash = hash * 16777619 ^ IsTokenBased.GetHashCode();
                hash = hash * 16777619 ^ LicenseType.GetHashCode();
                hash = hash * 16777619 ^ NumOfTokens.GetHashCode();
                hash = hash * 16777619 ^ Quantity.GetHashCode();
                hash = hash * 16777619 ^ SortOrder.GetHashCode();
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(Vendor) ? 0 : Vendor.GetHashCode());

                // Passed through Truncate(1000) as FeatureKeyComparer does, while the emptiness
                // test below still looks at the untruncated VendorString.
                var vendorString = VendorString.Truncate(1000);

                hash = hash * 16777619 ^ (string.IsNullOrEmpty(VendorString) ? 0 : vendorString.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(Version) ? 0 : Version.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(AdditionalKey) ? 0 : AdditionalKey.GetHashCode());
                hash = hash * 16777619 ^ this.FeatureKind.GetHashCode();
                hash = hash * 16777619 ^ this.CreationSource.GetHashCode();
            }

            return hash;
        }

        /// <summary>
        /// This method creates a base Feature, so a subclass that overrides FetchValuesToNewFeature
        /// must also override Clone to get its own type back.
        /// </summary>
        public virtual object Clone()
        {
            var retVal = new Feature();
            FetchValuesToNewFeature(retVal);
            return retVal;
        }

        /// <summary>
        /// Quantity is assigned while the new feature has no procurements, so the setter accepts
        /// it. Assigning the cloned procurements afterwards adds them one by one and recomputes the
        /// quantity from them. The parent package feature and each procurement are cloned, not
        /// shared.
        /// </summary>
        protected virtual void FetchValuesToNewFeature(Feature feature)
        {
            feature.BaseQuantity = this.BaseQuantity;
            feature.DupGroup = this.DupGroup;
            feature.SuiteDupGroup = this.SuiteDupGroup;
            feature.FeatureName = this.FeatureName;
            feature.HostIDs = this.HostIDs;
            feature.IsTokenBased = this.IsTokenBased;
            feature.LicenseType = this.LicenseType;
            feature.NumOfTokens = this.NumOfTokens;
            feature.Quantity = this.Quantity;
            feature.SortOrder = this.SortOrder;
            feature.Vendor = this.Vendor;
            feature.VendorString = this.VendorString;
            feature.Version = this.Version;
            feature.AdditionalKey = this.AdditionalKey;
            feature.FeatureKind = FeatureKind;
            feature.CreationSource = this.CreationSource;
            feature.ProductName = ProductName;
            feature.RequiresActiveAgent = RequiresActiveAgent;
            feature.ParentPackageFeature = (IFeature)this.ParentPackageFeature?.Clone();

            if (this.Procurements != null)
            {
                feature.Procurements = this.Procurements.Select(proc => (IProcurement)proc.Clone()).ToList();
            }
        }

        public override string ToString()
        {
            return $"[Name:{this.FeatureName}, Vendor:{Vendor}, Version:{Version}, LicenseType:{LicenseType}, FeatureKind:{this.FeatureKind}]";
        }
    }
}
