/*
 * Describes one FLEXlm license feature as a plain property bag implementing ILicense. Clone and
 * Duplicate copy every property into a new instance, and ImportComponents replaces the package
 * components with clones of a given list. ToString gives a short identifying text.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using FlexLmNS = BravaTia.LicenseManager.Plugin.Flexlm.Flexlm;
using System.Collections;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
	public class FLEXlmLicense : ILicense, ICloneable
    {
        public string FeatureName { get; set; }
        public string Vendor { get; set; }
        public string Version { get; set; }
        public FLEXlmLicensePolicy Policy { get; set; }
        public LicenseTypes LicenseType { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int Quantity { get; set; }
        public DateTime? IssuingDate { get; set; }
        public DateTime? StartDate { get; set; }
        public bool IsPackage { get; set; }
        public bool Supersedes { get; set; }
        public string[] SupersedingList { get; set; }
        public string HostIDs { get; set; }
        public IList<ILicensePackageComponent> PackageComponents { get; set; }
        public ILicensePackage Package { get; set; }
        public bool UserBased { get; set; }
        public string AssetInfo { get; set; }
        public string VendorString { get; set; }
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

        public FLEXlmDupGroup? DupGroup { get; set; }
        public FLEXlmDupGroup? SuiteDupGroup { get; set; }

        public int? SortOrder { get; set; }

        public int? BaseQuantity { get; set; }

        public bool IsTokenBased { get; set; }
        public int? NumOfTokens { get; set; }
        public ProcurementStatus Status { get; set; }

        #region ICloneable Members

        /// <summary>
        /// Member-wise copy: SupersedingList, PackageComponents, Package and other reference values
        /// are shared with the source, so editing the array or the component list through the clone
        /// also changes the source. It always builds a base FLEXlmLicense, so a subclass must
        /// override it to keep its own type and fields.
        /// </summary>
        public virtual object Clone()
        {
            var license = new FLEXlmLicense()
            {
                FeatureName = FeatureName,
                Vendor = Vendor,
                Version = Version,
                Policy = Policy,
                LicenseType = LicenseType,
                ExpirationDate = ExpirationDate,
                Quantity = Quantity,
                IssuingDate = IssuingDate,
                StartDate = StartDate,
                IsPackage = IsPackage,
                Supersedes = Supersedes,
                SupersedingList = SupersedingList,
                HostIDs = HostIDs,
                PackageComponents = PackageComponents,
                Package = Package,
                UserBased = UserBased,
                AssetInfo = AssetInfo,
                VendorString = VendorString,
                VendorInfo = VendorInfo,
                Notice = Notice,
                Signature = Signature,
                Sign2 = Sign2,
                Issuer = Issuer,
                SN = SN,
                Borrow = Borrow,
                Overdraft = Overdraft,
                DistInfo = DistInfo,
                UserInfo = UserInfo,
                DupGroup = DupGroup,
                SuiteDupGroup = SuiteDupGroup,
                SortOrder = SortOrder,
                BaseQuantity = BaseQuantity,
                IsTokenBased = IsTokenBased,
                NumOfTokens = NumOfTokens,
				Status = Status
			};
            return license;
        }

        /// <summary>
        /// Typed wrapper over Clone; gives null if an override of Clone returns something that is
        /// not a FLEXlmLicense.
        /// </summary>
        public virtual FLEXlmLicense Duplicate()
        {
            return Clone() as FLEXlmLicense;
        }
        #endregion
       

        /// <summary>
        /// Resets PackageComponents to a new list holding each item's Clone result. Every item must
        /// be a LicensePackageComponent or the foreach cast throws. A null list also throws, after
        /// PackageComponents has already been emptied.
        /// </summary>
        public void ImportComponents(IList<ILicensePackageComponent> components)
		{
			PackageComponents = new List<ILicensePackageComponent>();
			foreach (LicensePackageComponent item in components)
			{
				PackageComponents.Add(item.Clone() as LicensePackageComponent);
			}
		}

		/// <summary>
		/// E.g. vendor "vend", feature "f1", version "1.0", no expiry and quantity 5 give
		/// "FLEXlmLicense&lt;vend,f1,1.0,,5&gt;", since a null date prints as empty.
		/// </summary>
		public override string ToString()
		{
			return $"FLEXlmLicense<{Vendor},{FeatureName},{Version},{ExpirationDate},{Quantity}>";
		}
	}
}
