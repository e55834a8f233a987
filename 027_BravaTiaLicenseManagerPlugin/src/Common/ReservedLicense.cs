/*
 * Represents a reservation of licenses for a named target on a server and port, together with its
 * restriction type, license type, version and host id. Equality and hashing use all eight
 * properties, and GetTypeAbbreviation turns the restriction type into a short code.
 */
using System;
using BravaTia.Shared.Public.Enums;
using BravaTia.LicenseManager.Plugin.Common;

namespace BravaTia.LicenseManager.Plugin.Common
{
    public class ReservedLicense : IReservedLicense, IEquatable<IReservedLicense>
    {
        public int Quantity { get; set; }
        public LicenseRestrictionType Type { get; set; }
        public string Name { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public LicenseTypes LicenseType { get; set; }
        public string LicenseVersion { get; set; }
        public string HostID { get; set; }

        /// <summary>
        /// Compares all eight properties. Name and Server are called directly, so both must be
        /// non-null on this instance, while LicenseVersion and HostID are compared with == and
        /// accept null.
        /// </summary>
        public bool Equals(IReservedLicense other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            return Name.Equals(other.Name)
                   && Quantity == other.Quantity
                   && Port == other.Port
                   && Server.Equals(other.Server)
                   && Type == other.Type
                   && LicenseType == other.LicenseType
                   && LicenseVersion == other.LicenseVersion
                   && HostID == other.HostID;
        }

        /// <summary>
        /// Uses the same eight properties as Equals, so equal reservations hash alike. Name and
        /// Server must be non-null here too, while a null LicenseVersion or HostID contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                const int prime = 16777619;
                const int seed = (int)2166136261;
                var hashcode = seed;
                hashcode *= prime;
                hashcode = hashcode ^ Name.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Port.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Server.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Quantity.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ Type.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ LicenseType.GetHashCode();
                hashcode *= prime;
                hashcode = hashcode ^ (LicenseVersion == null ? 0 : LicenseVersion.GetHashCode());
                hashcode *= prime;
                hashcode = hashcode ^ (HostID == null ? 0 : HostID.GetHashCode());
                return hashcode;
            }
        }

        /// <summary>
        /// Server, Port and HostID do not appear in this text.
        /// </summary>
        public override string ToString()
        {
            return String.Format("Reservation name: {0}, version: {1}, quantity: {2} license type: {3} restriction type: {4}",
                Name,LicenseVersion,Quantity,LicenseType,Type);
        }

        /// <summary>
        /// Maps each listed restriction type to a fixed code, so RESERVE_BY_INTERNET_GROUP gives
        /// "HG".
        /// </summary>
        public string GetTypeAbbreviation()
        {
            switch(Type)
            {
                case LicenseRestrictionType.RESERVE_BY_HOST:
                    return "U";
                case LicenseRestrictionType.RESERVE_BY_GROUP:
                    return "G";
                case LicenseRestrictionType.RESERVE_BY_INTERNET:
                    return "H";
                case LicenseRestrictionType.RESERVE_BY_INTERNET_GROUP:
                    return "HG";
                case LicenseRestrictionType.RESERVE_BY_DISPLAY:
                    return "D";
                case LicenseRestrictionType.RESERVE_BY_INTERNET_DOMAIN:
                    return "I";
                case LicenseRestrictionType.RESERVE_BY_PROJECT:
                    return "P";
                case LicenseRestrictionType.RESERVE_BY_PKG:
                    return "PKG";
                // Any restriction type not listed above yields an empty string.
                default:
                    return string.Empty;
            }

        }
    }
}
