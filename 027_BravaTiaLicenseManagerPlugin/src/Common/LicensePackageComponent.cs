/*
 * A named, versioned component of a license package with a quantity and a token count. Two
 * components are equal only when all four values match, the hash covers the same four, and Clone
 * returns a separate object with the same values.
 */
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class LicensePackageComponent : ILicensePackageComponent,System.ICloneable, System.IEquatable<LicensePackageComponent>
    {
        /// <summary>
        /// ToString fills only name and version into this format, so components that differ in
        /// quantity or tokens print the same.
        /// </summary>
        public static string COMPONENT_FORMAT = "{0}, version:{1}";
        
        public string ComponentName { get; set; }
        public string Version { get; set; }
        public int Quantity { get; set; }
        public int NumOfTokens { get; set; }

        public override bool Equals(object obj)
        {
            if (!(obj is LicensePackageComponent))
            {
                return false;
            }

            LicensePackageComponent other = obj as LicensePackageComponent;

            return this.Equals(other);
        }

        public bool Equals(LicensePackageComponent other)
        {
            if (other == null)
            {
                return false;
            }

            // This class defines no == operator, so this is a reference check that skips the field
            // comparison.
            if (this == other)
            {
                return true;
            }

            if (string.Equals(ComponentName, other.ComponentName) && string.Equals(Version, other.Version))
            {
                if (Quantity.Equals(other.Quantity))
                {
                    if (NumOfTokens.Equals(other.NumOfTokens))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// FNV-1 style hash in which null and empty names or versions contribute 0, which stays
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            var hash = unchecked((int)2166136261);
            unchecked
            {
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(ComponentName) ? 0 : ComponentName.GetHashCode());
                hash = hash * 16777619 ^ (string.IsNullOrEmpty(Version) ? 0 : Version.GetHashCode());
                hash = hash * 16777619 ^ Quantity.GetHashCode();
                hash = hash * 16777619 ^ NumOfTokens.GetHashCode();                
            }

            return hash;
        }

        public override string ToString()
        {
            return string.Format(COMPONENT_FORMAT, ComponentName, Version);
        }

        /// <summary>
        /// Every copied member is a string or an int, so the clone shares nothing mutable with the
        /// source.
        /// </summary>
        public object Clone()
        {
            return new LicensePackageComponent
            {
                ComponentName = this.ComponentName,
                Version = this.Version,
                Quantity = this.Quantity,
                NumOfTokens = this.NumOfTokens
            };

        }
    }
}
