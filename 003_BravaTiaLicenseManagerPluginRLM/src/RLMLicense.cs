/*
 * Holds the fields of one RLM license entry and defines two levels of equality over them. The ==
 * operator gives a loose identity over a chosen subset of fields, and Equals(object),
 * Equals(RLMLicense) and LicenseComparer.Equals all route to it. EqualAll gives a strict
 * comparison over almost every scalar field. LicenseComparer pairs == with GetHashCode so licenses
 * can be keyed in hash-based collections. The platform flags can be set directly or built from a
 * text list with SetPlatformListFromString, which reads names from RLMAnalyzer.PlatformNames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Common.Enums;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.RLM
{
    /// <summary>
    /// Properties are plain auto-properties with no validation, so every rule about their values
    /// lives in the equality members below. The constructor only presets SN.
    /// </summary>
    public class RLMLicense : ILicense, IEquatable<RLMLicense>
    {
        #region ILicense Members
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

        public int? DupQuantity { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int Timezone { get; set; }

        public RLMAnalyzer.PlatformNames PlatformList { get; set; }

        public int OrderNum {get; set;}

        /// <summary>
        /// Builds the platform flag set by plain substring search. Each platform name tested below
        /// that appears anywhere in the text adds its flag. For example, "x86_w x64_w" yields x86_w
        /// | x64_w, and text with no tested name leaves None. A null argument throws on the first
        /// Contains call.
        /// </summary>
        public void SetPlatformListFromString(string platformListStr)
        {
            // Resets the flags first so that values from an earlier call or assignment never
            // linger, since every later step only ORs bits in.
            this.PlatformList = RLMAnalyzer.PlatformNames.None;

            // Enum.GetName turns the enum member into its declared identifier, so the search text
            // must spell the name exactly as declared, including case, because Contains is ordinal
            // and case-sensitive.
            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.hp_h)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.hp_h;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.hp64_h)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.hp64_h;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.ibm_a)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.ibm_a;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.ibm64_a)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.ibm64_a;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x86_l)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x86_l;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x64_l)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x64_l;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x86_m)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x86_m;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.ppc_m)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.ppc_m;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x64_s)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x64_s;
            }
            
            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.sun_s)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.sun_s;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.sun64_s)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.sun64_s;
            }

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x86_w)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x86_w;
            }
            

            if (platformListStr.Contains(Enum.GetName(typeof(RLMAnalyzer.PlatformNames), RLMAnalyzer.PlatformNames.x64_w)))
            {
                this.PlatformList |= RLMAnalyzer.PlatformNames.x64_w;
            }
            
        }
        #endregion

        /// <summary>
        /// Delegates to the == operator, so object-level equality follows the same subset of
        /// fields. Any object of another type, including null, gives false.
        /// </summary>
        public override bool Equals(object lic)
        {
            return ((lic is RLMLicense) && this == (RLMLicense)lic);
        }

        /// <summary>
        /// Folds fields into one value, starting from the offset and, for each field, multiplying
        /// by the prime and then XOR-ing in that field's hash. Null or empty strings and null
        /// nullables all contribute 0, so null and "" hash alike. String hashes here are the
        /// default case-sensitive ones.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked // Overflow is fine, just wrap
            {
                const int prime = 16777619; // for details, see https://en.wikipedia.org/wiki/Fowler%E2%80%93Noll%E2%80%93Vo_hash_function
                int hash = (int) 2166136261; // Offset

                // The order of these steps matters because each multiply spreads the earlier bits.
                // Reordering fields changes every stored hash value.
                hash = (hash * prime) ^ (String.IsNullOrEmpty(this.FeatureName) ? 0 : this.FeatureName.GetHashCode());
                hash = (hash * prime) ^ (String.IsNullOrEmpty(this.Version) ? 0 : this.Version.GetHashCode());
                hash = (hash * prime) ^ this.LicenseType.GetHashCode();
                hash = (hash * prime) ^ (this.IssuingDate.HasValue ? this.IssuingDate.GetHashCode() : 0);
                hash = (hash * prime) ^ (this.StartDate.HasValue ? this.StartDate.GetHashCode() : 0);
                hash = (hash * prime) ^ this.IsPackage.GetHashCode();
                hash = (hash * prime) ^ (String.IsNullOrEmpty(this.HostIDs) ? 0 : this.HostIDs.GetHashCode());
                hash = (hash * prime) ^ this.UserBased.GetHashCode();
                hash = (hash * prime) ^ (String.IsNullOrEmpty(this.VendorInfo) ? 0 : this.VendorInfo.GetHashCode());
                hash = (hash * prime) ^ (this.DupGroup.HasValue ? this.DupGroup.GetHashCode() : 0);
                hash = (hash * prime) ^ (this.BaseQuantity.HasValue ? this.BaseQuantity.GetHashCode() : 0);
                hash = (hash * prime) ^ (this.DupQuantity.HasValue ? this.DupQuantity.GetHashCode() : 0);
                hash = (hash * prime) ^ (String.IsNullOrEmpty(this.Password) ? 0 : this.Password.GetHashCode());
                hash = (hash * prime) ^ this.Timezone.GetHashCode();
                hash = (hash * prime) ^ this.PlatformList.GetHashCode();
                return hash;
            }
           
        }
        /// <summary>
        /// SN is preset to "0" so that EqualAll's int.Parse on SN succeeds for any license whose SN
        /// is never assigned.
        /// </summary>
        public RLMLicense()
        {
            SN = "0";
        }

        public override string ToString()
        {
            // Nullable ExpirationDate formats as an empty slot when absent, for example
            // "RLMLicense<v,f,1.0,>".
            return String.Format("RLMLicense<{0},{1},{2},{3}>", this.Vendor, this.FeatureName, this.Version, this.ExpirationDate);
        }

        #region IEquatable Members
        /// <summary>
        /// Loose equality checks, in order, feature name and version ignoring case, DupQuantity and
        /// DupGroup, Timezone, PlatformList, the Quantity -99 marker, LicenseType, then Password
        /// and VendorInfo ignoring case. Quantity matters only through -99: 5 against -99 is
        /// unequal, -99 against -99 passes, and 5 against 10 passes. The first mismatch returns
        /// false.
        /// </summary>
        public static bool operator ==(RLMLicense left, RLMLicense right)
        {
            // The reference check runs first, so a license always equals itself, even when its
            // type is Post and the later rule would reject it. Two nulls are also equal here.
            if (Object.ReferenceEquals(left, right))
            {
                return true;
            }
            else if ((Object) left == null)
            {
                return false;
            }
            else if ((object) right == null)
            {
                return false;
            }

            // String.Compare treats two nulls as equal but null and "" as different, so a missing
            // name and an empty name do not match.
            if (String.Compare(left.FeatureName, right.FeatureName,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (String.Compare(left.Version, right.Version,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            // Nullable comparisons are lifted: two nulls are equal, while null against any value
            // is unequal.
            if (left.DupQuantity != right.DupQuantity || left.DupGroup != right.DupGroup)
            {
                return false;
            }

            if (left.Timezone != right.Timezone)
            {
                return false;
            }

            if (left.PlatformList != right.PlatformList)
            {
                return false;
            }

            //packages from different partner can't be compared
            if ((left.Quantity != -99 && right.Quantity == -99) || (left.Quantity == -99 && right.Quantity != -99))
            {
                return false;
            }

            // Besides requiring the same type, any Post license is unequal to every other
            // instance, even an otherwise identical one. Only the reference check above can make a
            // Post license equal.
            if (left.LicenseType != right.LicenseType || left.LicenseType == LicenseTypes.Post)
            {
                return false;
            }

            // Password and VendorInfo are compared ignoring case, so "Key" and "KEY" match.
            if (String.Compare(left.Password, right.Password,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (String.Compare(left.VendorInfo, right.VendorInfo,
                               StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Defined as the exact negation of ==, so the two operators cannot disagree.
        /// </summary>
        public static bool operator !=(RLMLicense left, RLMLicense right)
        {
            return !(left == right);
        }

        /// <summary>
        /// Strict field-by-field comparison against the scalar and string fields, returning false
        /// at the first difference. Unlike ==, it compares Quantity exactly and has no special rule
        /// for Post. It does not look at SupersedingList, PackageComponents, Status, SuiteDupGroup
        /// or OrderNum. A null argument gives false.
        /// </summary>
        public bool EqualAll(RLMLicense license)
        {
            if ((object) license == null)
            {
                return false;
            }

            if (String.Compare(this.FeatureName, license.FeatureName,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            if (this.DupQuantity != license.DupQuantity || this.DupGroup != license.DupGroup)
            {
                return false;
            }
            if (this.Timezone != license.Timezone)
            {
                return false;
            }
            if (this.PlatformList != license.PlatformList)
            {
                return false;
            }
            // Exact match here, so 5 against 10 fails even though == would accept it.
            if (this.Quantity != license.Quantity)
            {
                return false;
            }
            if (this.LicenseType != license.LicenseType)
            {
                return false;
            }
            if (String.Compare(this.Password, license.Password,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            // SN is compared as a number, so "007" equals "7". A null or non-numeric SN on either
            // side throws instead of returning false.
            if (int.Parse(this.SN) != int.Parse(license.SN))
            {
                return false;
            }
            if (String.Compare(this.Version, license.Version,
                                 StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.Vendor, license.Vendor, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (this.Policy != license.Policy)
            {
                return false;
            }
            // The date comparisons are lifted nullable comparisons: both null counts as equal, and
            // one null counts as different.
            if (this.ExpirationDate != license.ExpirationDate)
            {
                return false;
            }
            if (this.IssuingDate != license.IssuingDate)
            {
                return false;
            }
            if (this.StartDate != license.StartDate)
            {
                return false;
            }
            if (this.IsPackage != license.IsPackage)
            {
                return false;
            }
            if (this.Supersedes != license.Supersedes)
            {
                return false;
            }
            if (String.Compare(this.HostIDs, license.HostIDs, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (this.UserBased != license.UserBased)
            {
                return false;
            }
            if (String.Compare(this.AssetInfo, license.AssetInfo, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.VendorString, license.VendorString, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.VendorInfo, license.VendorInfo, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.Notice, license.Notice, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.Signature, license.Signature, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.Sign2, license.Sign2, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.Issuer, license.Issuer, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (this.Borrow != license.Borrow)
            {
                return false;
            }
            if (this.Overdraft != license.Overdraft)
            {
                return false;
            }
            if (String.Compare(this.DistInfo, license.DistInfo, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (String.Compare(this.UserInfo, license.UserInfo, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }
            if (this.SortOrder != license.SortOrder)
            {
                return false;
            }
            if (this.BaseQuantity != license.BaseQuantity)
            {
                return false;
            }
            if (this.IsTokenBased != license.IsTokenBased)
            {
                return false;
            }
            if (this.NumOfTokens != license.NumOfTokens)
            {
                return false;
            }
            if (String.Compare(this.UserName, license.UserName, StringComparison.OrdinalIgnoreCase) != 0)
            {
                return false;
            }

            return true;

        }
        #endregion


        #region IEquatable<RLMLicense> Members

        /// <summary>
        /// Typed equality goes through ==, so it matches Equals(object) and the operator for every
        /// input, including null.
        /// </summary>
        public bool Equals(RLMLicense other)
        {
            if (this == other)
            {
                return true;
            }
            return false;
        }

        #endregion
    }

    /// <summary>
    /// Lets callers build hash sets or dictionaries of RLMLicense that use the == rules together
    /// with GetHashCode.
    /// </summary>
    public class LicenseComparer : IEqualityComparer<RLMLicense>
    {
        #region IEqualityComparer<RLMLicense> Members

        /// <summary>
        /// Calls Equals on x, so x must not be null. y may be null and then gives false unless x is
        /// null too.
        /// </summary>
        public bool Equals(RLMLicense x, RLMLicense y)
        {
            return x.Equals(y);
        }

        /// <summary>
        /// Uses the instance hash, which has the same precondition that obj is not null.
        /// </summary>
        public int GetHashCode(RLMLicense obj)
        {
            return obj.GetHashCode();
        }

        #endregion
    }

}
