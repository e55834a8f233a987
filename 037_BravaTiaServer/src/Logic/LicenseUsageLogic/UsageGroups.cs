/*
 * Builds grouping keys for historic license sessions. Create reads the parent license's DupGroup
 * flags and picks one key class. Each class holds the license ID plus the session fields it groups
 * by, and matches other keys through its Equals and GetHashCode pair. String fields are compared
 * with OrdinalIgnoreCase and hashed in lower-cased form, mixed with the FNV offset basis and
 * prime. A null DupGroup gives a key on the license ID alone, and a DupGroup matching no branch
 * gives null.
 */
using System;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Logic.LicenseUsageLogic
{
    /// <summary>
    /// Base key, created directly only when the license has no DupGroup; it carries just the parent
    /// license ID.
    /// </summary>
    public class UsageGroupByKey
    {
        public int LicID { get; }

        /// <summary>
        /// Protected, so keys come from Create or a subclass; a null session and a session without
        /// ParentLicense both throw ArgumentNullException.
        /// </summary>
        protected UsageGroupByKey(LicenseInUseHS licInUse)
        {
            if (licInUse == null)
            {
                throw new ArgumentNullException("licInUse", "Can't create UsageGroupByKey when licInUse is null");
            }

            if (licInUse.ParentLicense == null)
            {
                throw new ArgumentNullException("ParentLicense", "Can't create UsageGroupByKey when licInUse.ParentLicense is null");
            }

            LicID = licInUse.ParentLicense.ID;
        }

        public static UsageGroupByKey Create(LicenseInUseHS licInUse)
        {
            FLEXlmDupGroup? dupGroup = licInUse.ParentLicense.DupGroup;

            UsageGroupByKey ug = null;

            // Handle NULLs explicitly
            if (dupGroup == null)
            {
                ug = new UsageGroupByKey(licInUse);
            }
            else if (dupGroup == DupGroupConsts.GroupByNone)
            {
                ug = new UsageGroupNone(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByUserWorkstationDisplay))
            {
                ug = new UsageGroupUHD(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByUserWorkstation))
            {
                ug = new UsageGroupUH(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByUser))
            {
                ug = new UsageGroupU(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByWorkstation))
            {
                ug = new UsageGroupH(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupBySite))
            {
                ug = new UsageGroupSite(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByCustom))
            {
                ug = new UsageGroupCustom(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByCustomUser))
            {
                ug = new UsageGroupCustomU(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByCustomWorkstation))
            {
                ug = new UsageGroupCustomH(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByCustomUserWorkstation))
            {
                ug = new UsageGroupCustomUH(licInUse);
            }
            else if (dupGroup.Value.HasFlag(DupGroupConsts.GroupByVendor))
            {
                ug = new UsageGroupNone(licInUse);
            }

            // Null when DupGroup is set but matches none of the branches, so callers must handle a
            // null key.
            return ug;
        }

        /// <summary>
        /// The type test uses is, so any subclass passes and only LicID is compared; subclasses
        /// call this after their own type test.
        /// </summary>
        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupByKey)
            {
                b = (obj as UsageGroupByKey).LicID == LicID;
            }

            return b;
        }

        /// <summary>
        /// An int hashes to its own value, so all keys of one license start from the same base
        /// value before subclass fields are mixed in.
        /// </summary>
        public override int GetHashCode()
        {
            return LicID.GetHashCode();
        }

        public override string ToString()
        {
            // GetType().Name gives the concrete class, so a user key on license 7 starts as
            // "UsageGroupU, 7".
            return String.Format("{0}, {1}", GetType().Name, LicID);
        }
    }

    // Group by User
    public class UsageGroupU : UsageGroupByKey
    {
        public string UserName { get; }

        public UsageGroupU(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            // Takes the name from LicenseUser.UserName, not from the session's own UserName used
            // by the other key classes, so LicenseUser must be set.
            this.UserName = licInUse.LicenseUser.UserName;
        }

        public override string ToString()
        {
            return String.Format("{0},{1} ", base.ToString(), this.UserName);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupU)
            {
                UsageGroupU otherObj = obj as UsageGroupU;

                // Requires the same license ID and the same user name ignoring case: "user01"
                // matches "USER01", and null matches only null.
                b = base.Equals(obj) && String.Equals(otherObj.UserName, this.UserName, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            // Starts from the offset basis times the prime, XORs in the license hash, multiplies
            // by the prime, then XORs the lower-cased name hash. A null or empty name contributes
            // 0, so "user01" and "USER01" hash alike.
            int hash = ((unchecked((int)2166136261 * p) ^ base.GetHashCode()) * p) ^ (String.IsNullOrEmpty(this.UserName) ? 0 : this.UserName.ToLower().GetHashCode());

            return hash;
        }
    }

    // Group by Workstation
    public class UsageGroupH : UsageGroupByKey
    {
        public string Workstation { get; }

        public UsageGroupH(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            // Workstation comes straight from the session, with no trimming or normalising.
            this.Workstation = licInUse.Workstation;
        }

        public override string ToString()
        {
            return String.Format("{0},{1} ", base.ToString(), this.Workstation);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupH)
            {
                UsageGroupH otherObj = obj as UsageGroupH;

                // Requires the same license ID and the same workstation name ignoring case; null
                // matches only null.
                b = base.Equals(obj) && String.Equals(otherObj.Workstation, this.Workstation, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            // Same mixing as UsageGroupU, with the lower-cased workstation name in place of the
            // user name.
            int hash = ((unchecked((int)2166136261 * p) ^ base.GetHashCode()) * p) ^ (String.IsNullOrEmpty(this.Workstation) ? 0 : this.Workstation.ToLower().GetHashCode());

            return hash;
        }
    }

    // Group by Site
    public class UsageGroupSite : UsageGroupByKey
    {
        /// <summary>
        /// Adds no fields; the key holds only the license ID.
        /// </summary>
        public UsageGroupSite(LicenseInUseHS licInUse)
            : base(licInUse)
        {
        }

        public override string ToString()
        {
            return String.Format("{0} ", base.ToString());
        }

        public override bool Equals(object obj)
        {
            return true;
        }

        public override int GetHashCode()
        {
            // The FNV constants are fixed, so the hash varies only with LicID.
            int hash = unchecked((int)2166136261 * 16777619) ^ base.GetHashCode();

            return hash;
        }
    }

    // Group by none
    public class UsageGroupNone : UsageGroupByKey
    {
        /// <summary>
        /// Adds no fields; created for GroupByNone and also for GroupByVendor.
        /// </summary>
        public UsageGroupNone(LicenseInUseHS licInUse)
            : base(licInUse)
        {
        }

        public override string ToString()
        {
            return String.Format("{0}", base.ToString());
        }

        public override bool Equals(object obj)
        {
            // Returns false for every argument, so no key of this kind matches any other key.
            return false;
        }

        public override int GetHashCode()
        {
            // Same formula as UsageGroupSite, so the hash depends only on LicID.
            int hash = unchecked((int)2166136261 * 16777619) ^ base.GetHashCode();

            return hash;
        }
    }

    // Group by User, Workstation
    public class UsageGroupUH : UsageGroupByKey
    {
        public string UserName { get; }

        public string Workstation { get; }

        public UsageGroupUH(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            // Unlike UsageGroupU, the user name here comes from the session's own UserName.
            this.UserName = licInUse.UserName;
            this.Workstation = licInUse.Workstation;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2} ", base.ToString(), this.UserName, this.Workstation);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupUH)
            {
                UsageGroupUH otherObj = obj as UsageGroupUH;

                // Both workstation and user name must match ignoring case, together with the
                // license ID.
                b = base.Equals(obj) &&
                    String.Equals(otherObj.Workstation, this.Workstation, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.UserName, this.UserName, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            // Folds in the license hash, then the user name, then the workstation, multiplying by
            // the prime after each step except the last; null or empty strings contribute 0.
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.UserName) ? 0 : this.UserName.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Workstation) ? 0 : this.Workstation.ToLower().GetHashCode()));

            return hash;
        }

    }

    // Group by User, Workstation, Display
    public class UsageGroupUHD : UsageGroupByKey
    {
        public string UserName { get; }

        public string Workstation { get; }

        public string Display { get; }

        public UsageGroupUHD(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            this.UserName = licInUse.UserName;
            this.Workstation = licInUse.Workstation;
            // Display is taken from the session's Password property.
            this.Display = licInUse.Password;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2} ", base.ToString(), this.UserName, this.Workstation);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupUHD)
            {
                UsageGroupUHD otherObj = obj as UsageGroupUHD;

                // License ID, user name, workstation and display must all match, each string
                // ignoring case.
                b = base.Equals(obj) &&
                    String.Equals(otherObj.UserName, this.UserName, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.Workstation, this.Workstation, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.Display, this.Display, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            // Same folding as UsageGroupUH, with the lower-cased display as a fourth and final
            // step.
            hash = (hash ^ base.GetHashCode()) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.UserName) ? 0 : this.UserName.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Workstation) ? 0 : this.Workstation.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Display) ? 0 : this.Display.ToLower().GetHashCode()));

            return hash;
        }
    }

    // Group by Vendor
    public class UsageGroupVendor : UsageGroupByKey
    {
        public string Vendor { get; }


        public UsageGroupVendor(LicenseInUseHS licInUse)
            : base(licInUse)
        {
        }

        public override string ToString()
        {
            return String.Format("{0} ", base.ToString());
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupVendor)
            {
                UsageGroupVendor otherObj = obj as UsageGroupVendor;

                b = base.Equals(obj) && String.Equals(otherObj.Vendor, this.Vendor, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Vendor) ? 0 : this.Vendor.ToLower().GetHashCode()));

            return hash;
        }
    }


    // Custom group by 
    public class UsageGroupCustom : UsageGroupByKey
    {
        public string GroupByValue { get; }

        public UsageGroupCustom(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            // GroupByValue is copied as is, so a session without one keeps null here.
            this.GroupByValue = licInUse.GroupByValue;
        }

        public override string ToString()
        {
            return String.Format("{0},{1}", base.ToString(), this.GroupByValue);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            // Both GroupByValue values must be non-null, so a session without a custom value never
            // matches any key, even one on the same license with null. Two empty strings do match.
            if (obj is UsageGroupCustom
                && (obj as UsageGroupCustom).GroupByValue != null
                && this.GroupByValue != null)
            {
                UsageGroupCustom otherObj = obj as UsageGroupCustom;

                b = base.Equals(obj) && String.Equals(otherObj.GroupByValue, this.GroupByValue, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            // Null and empty values both contribute 0; they hash alike even though null never
            // matches in Equals.
            hash = (hash ^ (String.IsNullOrEmpty(this.GroupByValue) ? 0 : this.GroupByValue.ToLower().GetHashCode()));

            return hash;
        }
    }

    // Custom group by User
    public class UsageGroupCustomU : UsageGroupByKey
    {
        public string GroupByValue { get; }

        public string UserName { get; }

        public UsageGroupCustomU(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            this.GroupByValue = licInUse.GroupByValue;
            // Pairs the custom value with the session's own UserName.
            this.UserName = licInUse.UserName;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2} ", base.ToString(), this.GroupByValue, this.UserName);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupCustomU)
            {
                UsageGroupCustomU otherObj = obj as UsageGroupCustomU;

                // Unlike UsageGroupCustom, there is no null guard here, so two keys with null
                // GroupByValue match when license and user match.
                b = base.Equals(obj) &&
                    String.Equals(otherObj.GroupByValue, this.GroupByValue, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.UserName, this.UserName, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            // The user name is folded in before GroupByValue, the reverse of the order Equals
            // compares them; each field is still compared on its own.
            hash = (hash ^ (String.IsNullOrEmpty(this.UserName) ? 0 : this.UserName.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.GroupByValue) ? 0 : this.GroupByValue.ToLower().GetHashCode()));

            return hash;
        }
    }

    // Custom group by Workstation
    public class UsageGroupCustomH : UsageGroupByKey
    {
        public string GroupByValue { get; }

        public string Workstation { get; }

        public UsageGroupCustomH(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            this.GroupByValue = licInUse.GroupByValue;
            // Pairs the custom value with the session's workstation.
            this.Workstation = licInUse.Workstation;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2} ", base.ToString(), this.GroupByValue, this.Workstation);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupCustomH)
            {
                UsageGroupCustomH otherObj = obj as UsageGroupCustomH;

                // As in UsageGroupCustomU, a null GroupByValue matches another null.
                b = base.Equals(obj) &&
                    String.Equals(otherObj.GroupByValue, this.GroupByValue, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.Workstation, this.Workstation, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            // Folds in the license hash, then the custom value, then the workstation.
            hash = (hash ^ (String.IsNullOrEmpty(this.GroupByValue) ? 0 : this.GroupByValue.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Workstation) ? 0 : this.Workstation.ToLower().GetHashCode()));

            return hash;
        }
    }

    // Custom group by User, Workstation 
    public class UsageGroupCustomUH : UsageGroupByKey
    {
        public string GroupByValue { get; }

        public string UserName { get; }

        public string Workstation { get; }

        public UsageGroupCustomUH(LicenseInUseHS licInUse)
            : base(licInUse)
        {
            // Combines the custom value with both the user name and the workstation of the
            // session.
            this.GroupByValue = licInUse.GroupByValue;
            this.UserName = licInUse.UserName;
            this.Workstation = licInUse.Workstation;
        }

        public override string ToString()
        {
            return String.Format("{0},{1},{2},{3} ", base.ToString(), this.GroupByValue, this.UserName, this.Workstation);
        }

        public override bool Equals(object obj)
        {
            bool b = false;

            if (obj is UsageGroupCustomUH)
            {
                UsageGroupCustomUH otherObj = obj as UsageGroupCustomUH;

                // All three strings must match ignoring case, together with the license ID; nulls
                // match only nulls.
                b = base.Equals(obj) &&
                    String.Equals(otherObj.GroupByValue, this.GroupByValue, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.UserName, this.UserName, StringComparison.OrdinalIgnoreCase) &&
                    String.Equals(otherObj.Workstation, this.Workstation, StringComparison.OrdinalIgnoreCase);
            }

            return b;
        }

        public override int GetHashCode()
        {
            const int p = 16777619;
            int hash = unchecked((int)2166136261 * p);

            hash = (hash ^ base.GetHashCode()) * p;
            // Folds the license hash, custom value, user name and workstation in that order.
            hash = (hash ^ (String.IsNullOrEmpty(this.GroupByValue) ? 0 : this.GroupByValue.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.UserName) ? 0 : this.UserName.ToLower().GetHashCode())) * p;
            hash = (hash ^ (String.IsNullOrEmpty(this.Workstation) ? 0 : this.Workstation.ToLower().GetHashCode()));

            return hash;
        }
    }
}
