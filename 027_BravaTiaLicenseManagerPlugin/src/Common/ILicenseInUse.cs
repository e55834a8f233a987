/*
 * Contract for one license checkout that is currently held: user, workstation, host, server and
 * port, vendor and version, license count, start time and hold state. Checkouts can be compared
 * with each other for equality.
 */
using System;
using BravaTia.Shared.Public;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.LicenseManager.Plugin.Common
{
    // ReSharper disable InconsistentNaming
    public interface ILicenseInUse : IEquatable<ILicenseInUse>
    {
        LicenseTypes LicenseType { get; set; }
        int Borrowed { get; set; }
        string GroupByValue { get; set; }
        int Handle { get; set; }
        string HostID { get; set; }
        string IP { get; set; }
        IUser LicenseUser { get; set; }
        string LicenseVersion { get; set; }
        string LicenseVendor { get; set; }
        int LingerTime { get; set; }
        DateTime LmStartTime { get; set; }
        int NumOfLicenses { get; set; }
        string Password { get; set; }
        string ServerName { get; set; }
        /// <summary>
        /// ServerPort is nullable, so a checkout may have no port.
        /// </summary>
        int? ServerPort { get; set; }
        string VendorString { get; set; }
        /// <summary>
        /// When true, LmStartTime may not hold the real start of the checkout.
        /// </summary>
        bool StartTimeNotAccurate { get; set; }
        string WorkstationName { get; set; }
        bool IsHeld { get; set; }
    }
    //ReSharper restore InconsistentNaming
}
