/*
 * Represents one use of a feature reported by a license server: who holds it, on which host and
 * address, how many licenses, and since when. Equals compares the value fields one by one, and
 * GetHashCode folds the same fields in, so equal usages hash alike. ParentFeature, LicenseVendor
 * and VendorString take no part in either. The parameterless constructor only sets the start time,
 * while the full constructor sets every field except GroupByValue, IsHeld, ParentFeature and the
 * two vendor fields.
 */
using System;
using System.Net.NetworkInformation;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;
using System.Data.SqlTypes;

namespace BravaTia.LicenseManager.Plugin.Common
{
    /// <summary>
    /// represent feature usage by license server
    /// </summary>
    [Serializable]
    public class LicenseUsage : ILicenseInUse, IEquatable<ILicenseInUse>
    {
        /// <summary>
        /// The ILicenseInUse members are public, so plug-ins set them on a LicenseUsage too.
        /// </summary>
        public LicenseTypes LicenseType { get; set; }

        public int Borrowed { get; set; }

        public int Handle { get; set; }

        public string HostID { get; set; }

        public string IP { get; set; }

        /// <summary>
        /// license in use feature 
        /// </summary>
        public ILicenseManagerFeature ParentFeature { get; set; }

        /// <summary>
        /// Equals, GetHashCode and ToString all read LicenseUser.UserName, so LicenseUser must be
        /// set before any of them is called.
        /// </summary>
        public IUser LicenseUser { get; set; }

        public string LicenseVersion { get; set; }

        public string LicenseVendor { get; set; }

        public int LingerTime { get; set; }

        public DateTime LmStartTime { get; set; }

        public int NumOfLicenses { get; set; }

        public string Password { get; set; }

        public string ServerName { get; set; }

        public int? ServerPort { get; set; }

        public string VendorString { get; set; }

        public bool StartTimeNotAccurate { get; set; }

        public string WorkstationName { get; set; }

        /// <summary>
        /// Takes part in equality and hashing, but neither constructor sets it.
        /// </summary>
        public string GroupByValue { get; set; }

        /// <summary>
        /// Compared and hashed like the other fields, and left false by both constructors.
        /// </summary>
        public bool IsHeld { get; set; }

        /// <summary>
        /// Uses the earliest value a SQL Server datetime column accepts rather than
        /// DateTime.MinValue, which that column type rejects.
        /// </summary>
        public LicenseUsage()
        {
            ((ILicenseInUse)this).LmStartTime = SqlDateTime.MinValue.Value;
        }

        /// <summary>
        /// The casts to ILicenseInUse reach the same public properties, because the class
        /// implements the interface with ordinary public members.
        /// </summary>
        public LicenseUsage(int borrowed, int handle, string hostID, string iP, IUser licenseUser, string licenseVersion, int lingerTime, DateTime lmStartTime, int numOfLicenses, string password,
            string serverName, int? serverPort, bool startTimeNotAccurate, string workstationName, LicenseTypes licenseType)
        {

            ((ILicenseInUse)this).Borrowed = borrowed;
            ((ILicenseInUse)this).Handle = handle;
            ((ILicenseInUse)this).HostID = hostID;
            ((ILicenseInUse)this).IP = iP;
            ((ILicenseInUse)this).LicenseUser = licenseUser;
            ((ILicenseInUse)this).LicenseVersion = licenseVersion;
            ((ILicenseInUse)this).LingerTime = lingerTime;
            ((ILicenseInUse)this).LmStartTime = lmStartTime;
            ((ILicenseInUse)this).NumOfLicenses = numOfLicenses;
            ((ILicenseInUse)this).Password = password;
            ((ILicenseInUse)this).ServerName = serverName;
            ((ILicenseInUse)this).ServerPort = serverPort;
            ((ILicenseInUse)this).StartTimeNotAccurate = startTimeNotAccurate;
            ((ILicenseInUse)this).WorkstationName = workstationName;
            ((ILicenseInUse)this).LicenseType = licenseType;

        }

        #region IEquatable<ILicenseInfo> Members

        public bool Equals(ILicenseInUse other)
        {
            if (other == null) { return false; }
            // The same instance is equal to itself without comparing any fields.
            if (ReferenceEquals(this, other)) { return true; }


            // The user is compared only by UserName, not by the user object. For ServerPort, two
            // nulls count as equal and otherwise the values must match. LmStartTime is compared by
            // its ticks.
            if (((ILicenseInUse)this).LicenseUser.UserName.Equals(other.LicenseUser.UserName) &&
                ((ILicenseInUse)this).WorkstationName.Equals(other.WorkstationName) &&
                ((ILicenseInUse)this).Borrowed.Equals(other.Borrowed) &&
                string.Equals(((ILicenseInUse)this).GroupByValue, other.GroupByValue)
                && ((ILicenseInUse)this).Handle.Equals(other.Handle) &&
                string.Equals(((ILicenseInUse)this).HostID, other.HostID) &&
                string.Equals(((ILicenseInUse)this).IP, other.IP) &&
                string.Equals(((ILicenseInUse)this).LicenseVersion, other.LicenseVersion) &&
                ((ILicenseInUse)this).LingerTime.Equals(other.LingerTime) &&
                ((ILicenseInUse)this).LmStartTime.Equals(other.LmStartTime) &&
                ((ILicenseInUse)this).NumOfLicenses.Equals(other.NumOfLicenses) &&
                string.Equals(((ILicenseInUse)this).Password, other.Password) &&
                string.Equals(((ILicenseInUse)this).ServerName, other.ServerName) &&
                ((!((ILicenseInUse)this).ServerPort.HasValue && !other.ServerPort.HasValue || ((ILicenseInUse)this).ServerPort.Equals(other.ServerPort))) &&
                ((ILicenseInUse)this).StartTimeNotAccurate.Equals(other.StartTimeNotAccurate) &&
                ((ILicenseInUse)this).IsHeld.Equals(other.IsHeld) &&
                ((ILicenseInUse)this).LicenseType.Equals(other.LicenseType))
            { return true; }

            return false;
        }

        #endregion

        public override int GetHashCode()
        {
            // 2166136261 and 16777619 are the 32-bit FNV offset basis and prime. The basis exceeds
            // int.MaxValue, so unchecked turns it into -2128831035.
            int hash = unchecked((int)2166136261);
            // Each step multiplies the running hash by the prime and then XORs in a field's string
            // hash. A null string field hashes as "0", so null and "0" hash alike while Equals
            // still tells them apart.
            hash = (hash * 16777619) ^ ((((ILicenseInUse)this).LicenseUser.UserName == null ? "0" : ((ILicenseInUse)this).LicenseUser.UserName).GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).WorkstationName == null ? "0" : ((ILicenseInUse)this).WorkstationName)).GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).Borrowed.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).GroupByValue == null ? "0" : ((ILicenseInUse)this).GroupByValue)).GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).Handle.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).HostID == null ? "0" : ((ILicenseInUse)this).HostID)).GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).IP == null ? "0" : ((ILicenseInUse)this).IP)).GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).LicenseVersion == null ? "0" : ((ILicenseInUse)this).LicenseVersion)).GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).LingerTime.ToString().GetHashCode());
            // The start time is hashed through its formatted string, which drops fractions of a
            // second, so times a few milliseconds apart hash alike. Equal times still give equal
            // strings.
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).LmStartTime.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).NumOfLicenses.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).Password == null ? "0" : ((ILicenseInUse)this).Password)).GetHashCode());
            hash = (hash * 16777619 ^ ((((ILicenseInUse)this).ServerName == null ? "0" : ((ILicenseInUse)this).ServerName)).GetHashCode());
            // A null port hashes the same as port 0.
            hash = (hash * 16777619 ^ ((!((ILicenseInUse)this).ServerPort.HasValue ? "0" : ((ILicenseInUse)this).ServerPort.ToString())).GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).StartTimeNotAccurate.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).IsHeld.ToString().GetHashCode());
            hash = (hash * 16777619 ^ ((ILicenseInUse)this).LicenseType.ToString().GetHashCode());
            // The hash depends on mutable properties, so changing a usage while it sits in a
            // hash-based collection makes it unfindable there.
            return hash;
        }

        public override string ToString()
        {

            // The output leaves out GroupByValue, IsHeld and the vendor fields, and the label
            // HostName prints HostID.
            return string.Format("Borrowed: {0} Handle: {1} HostName: {2} IP: {3} User: {4} LicenseVersion: {5} LingerTime: {6} LmStartTime: {7} NumOfLicenses: {8} Password: {9} ServerName: {10} ServerPort: {11} StartTimeNotAccurate: {12} WorkstationName: {13} LicenseType: {14}",
                ((ILicenseInUse)this).Borrowed, ((ILicenseInUse)this).Handle, ((ILicenseInUse)this).HostID, ((ILicenseInUse)this).IP, ((ILicenseInUse)this).LicenseUser.UserName, ((ILicenseInUse)this).LicenseVersion, ((ILicenseInUse)this).LingerTime, ((ILicenseInUse)this).LmStartTime, ((ILicenseInUse)this).NumOfLicenses, ((ILicenseInUse)this).Password,
                ((ILicenseInUse)this).ServerName, ((ILicenseInUse)this).ServerPort, ((ILicenseInUse)this).StartTimeNotAccurate, ((ILicenseInUse)this).WorkstationName, ((ILicenseInUse)this).LicenseType);
        }
    }
}
