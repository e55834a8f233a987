/*
 * Holds one license record as plain settable properties for the ILicense contract. Its only logic
 * is a readable ToString and EqualAll, which compares field by field and stops at the first
 * difference. Text fields compare without regard to case, numbers, flags, enums and nullable
 * values must match exactly, and SN is compared as an integer.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;
using System;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.EplanLM
{
    class EplanLMLicense : ILicense
    {
        public string FeatureName
        {
            get;
            set;
        }

        public string Vendor
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public FLEXlmLicensePolicy Policy
        {
            get;
            set;
        }

        public LicenseTypes LicenseType
        {
            get;
            set;
        }


        public DateTime? ExpirationDate
        {
            get;
            set;
        }

        public int Quantity
        {
            get;
            set;
        }

        public DateTime? IssuingDate
        {
            get;
            set;
        }

        public DateTime? StartDate
        {
            get;
            set;
        }

        public bool IsPackage
        {
            get;
            set;
        }

        public bool Supersedes
        {
            get;
            set;
        }

        /// <summary>
        /// EqualAll compares only the Supersedes flag, never this array.
        /// </summary>
        public string[] SupersedingList
        {
            get;
            set;
        }

        public string HostIDs
        {
            get;
            set;
        }




        public IList<ILicensePackageComponent> PackageComponents
        {
            get;
            set;
        }

        public bool UserBased
        {
            get;
            set;
        }

        public string AssetInfo
        {
            get;
            set;
        }

        public string VendorString
        {
            get;
            set;
        }

        public string VendorInfo
        {
            get;
            set;
        }

        public string Notice
        {
            get;
            set;
        }

        public string Signature
        {
            get;
            set;
        }

        public string Sign2
        {
            get;
            set;
        }

        public string Issuer
        {
            get;
            set;
        }

        /// <summary>
        /// SN is stored as text but compared as a number in EqualAll, so it must parse as an int
        /// there.
        /// </summary>
        public string SN
        {
            get;
            set;
        }


        public int Borrow
        {
            get;
            set;
        }


        public int Overdraft
        {
            get;
            set;
        }



        public string DistInfo
        {
            get;
            set;
        }

        public string UserInfo
        {
            get;
            set;
        }

        public FLEXlmDupGroup? DupGroup
        {
            get;
            set;
        }


        public FLEXlmDupGroup? SuiteDupGroup
        {
            get;
            set;
        }

        public int? SortOrder
        {
            get; set;
        }


        public int? BaseQuantity
        {
            get;
            set;
        }


        public bool IsTokenBased
        {
            get;
            set;
        }


        public int? NumOfTokens
        {
            get;
            set;
        }

        public Common.Enums.ProcurementStatus Status
        {
            get;
            set;
        }



        public override string ToString()
        {
            // Only vendor, feature, version and expiration date are shown, and a null value prints
            // as empty, e.g. "EplanLMLicense<EPLAN,ELECTRIC,,>".
            return String.Format("EplanLMLicense<{0},{1},{2},{3}>", Vendor, FeatureName, Version, ExpirationDate);
        }

        /// <summary>
        /// Returns false for null, and otherwise true only when every compared property matches.
        /// SupersedingList, PackageComponents, DupGroup, SuiteDupGroup and Status are not compared,
        /// so two licenses that differ only in those count as equal.
        /// </summary>
        public bool EqualAll(EplanLMLicense license)
        {
            if (license == null)
                return false;

            // String.Compare treats two nulls as equal but a null as different from an empty
            // string, so a null feature name does not match "".
            if (String.Compare(FeatureName, license.FeatureName, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (Quantity != license.Quantity)
                return false;

            if (LicenseType != license.LicenseType)
                return false;

            // Both SN values must be numeric text: "007" and "7" match, while a null or
            // non-numeric SN throws instead of returning false. This check runs only after name,
            // quantity and type already match.
            if (int.Parse(SN) != int.Parse(license.SN))
                return false;


            if (String.Compare(Version, license.Version, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(Vendor, license.Vendor, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (Policy != license.Policy)
                return false;

            // Two nulls are equal, a null against a date is unequal, and two dates must match to
            // the tick, with DateTime.Kind ignored.
            if (ExpirationDate != license.ExpirationDate)
                return false;

            if (IssuingDate != license.IssuingDate)
                return false;

            if (StartDate != license.StartDate)
                return false;

            if (IsPackage != license.IsPackage)
                return false;

            if (Supersedes != license.Supersedes)
                return false;

            // HostIDs is compared as one whole string, so the same IDs listed in a different order
            // do not match.
            if (String.Compare(HostIDs, license.HostIDs, StringComparison.OrdinalIgnoreCase) != 0)
                return false;


            if (UserBased != license.UserBased)
                return false;

            if (String.Compare(AssetInfo, license.AssetInfo, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(VendorString, license.VendorString, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(VendorInfo, license.VendorInfo, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(Notice, license.Notice, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // Signatures also compare without regard to case, so values that differ only in letter
            // case count as equal.
            if (String.Compare(Signature, license.Signature, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(Sign2, license.Sign2, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(Issuer, license.Issuer, StringComparison.OrdinalIgnoreCase) != 0)
                return false;


            if (Borrow != license.Borrow)
                return false;

            if (Overdraft != license.Overdraft)
                return false;



            if (String.Compare(DistInfo, license.DistInfo, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            if (String.Compare(UserInfo, license.UserInfo, StringComparison.OrdinalIgnoreCase) != 0)
                return false;

            // SortOrder and the nullable ints after it follow the same null rules as the dates.
            if (SortOrder != license.SortOrder)
                return false;

            if (BaseQuantity != license.BaseQuantity)
                return false;

            if (IsTokenBased != license.IsTokenBased)
                return false;

            if (NumOfTokens != license.NumOfTokens)
                return false;

            return true;
        }
    }
}
