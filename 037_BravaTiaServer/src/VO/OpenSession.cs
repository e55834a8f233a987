/*
 * Flat record of one open license session that joins session, feature, server, user, group and
 * project data, with a conversion to the CurrentlyConsumedLicense contract.
 */
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.Server.VO
{
    public class OpenSession
    {
        public int SessionID { get; set; }

        public int Handle { get; set; }

        public string HostName { get; set; }

        public DateTime StartTimeUTC { get; set; }

        public DateTime LmStartTimeUTC { get; set; }

        public int LingerTime { get; set; }

        public int Borrowed { get; set; }

        public int NumOfLics { get; set; }

        public string FeatureName { get; set; }

        public string Vendor { get; set; }

        public char ShowInStatistics { get; set; }

        public string ProductName { get; set; }

        public string ServerName { get; set; }// license server that the user is connected to (hosting the specific feature)

        public int UserID { get; set; }

        public string UserName { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string PhoneNumber { get; set; }

        public string Email { get; set; }

        public double? IdleTime { get; set; }

        public double? RecentIdleTime { get; set; }

        public string Version { get; set; }

        public string AdditionalKey { get; set; }

        public string IP { get; set; }

        public int Quantity { get; set; }

        public string HostIds { get; set; }

        public string ProjectName { get; set; }

        public int? GroupID { get; set; }

        public string GroupName { get; set; }

        public string Duration { get; set; }

        public string LingerDueDate { get; set; }

        public LicenseTypes LicenseType { get; set; }

        public char IsFeatureAccurate { get; set; }

        public string Password { get; set; }

        public int LicenseServerId { get; set; }

        public string LicenseServerType { get; set; }

        /// <summary>
        /// Copies fields one by one. IdleTime and RecentIdleTime become strings through Nullable
        /// ToString, so a missing value becomes an empty string, and LicenseType becomes its enum
        /// member name. UserID, Email, GroupID, Duration and ShowInStatistics are not set by this
        /// mapping.
        /// </summary>
        public CurrentlyConsumedLicense ToCurrentlyConsumed() => new CurrentlyConsumedLicense
        {
            AdditionalKey = AdditionalKey,
            Borrowed = Borrowed,
            FeatureName = FeatureName,
            FirstName = FirstName,
            GroupName = GroupName,
            Handle = Handle,
            HostIds = HostIds,
            HostName = HostName,
            IdleTime = IdleTime.ToString(),
            IP = IP,
            IsFeatureAccurate = IsFeatureAccurate,
            LastName = LastName,
            LicenseServerId = LicenseServerId,
            LicenseType = LicenseType.ToString(),
            LingerDueDate = LingerDueDate,
            LingerTime = LingerTime,
            LicenseServerType = LicenseServerType,
            LmStartTimeUTC = LmStartTimeUTC,
            NumOfLics = NumOfLics,
            Password = Password,
            PhoneNumber = PhoneNumber,
            ProductName = ProductName,
            ProjectName = ProjectName,
            Quantity = Quantity,
            RecentIdleTime = RecentIdleTime.ToString(),
            ServerName = ServerName,
            SessionID = SessionID,
            StartTimeUTC = StartTimeUTC,
            UserName = UserName,
            Vendor = Vendor,
            Version = Version
        };
    }
}
