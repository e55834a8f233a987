/*
 * Holds one RMS license usage and copies it into a new LicenseUsage through ToLicenseInUse.
 * TokenSharedBy and GroupByValue stay on this object and are not copied.
 */
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.Shared.Public;
using System;

namespace BravaTia.LicenseManager.Plugin.RMS.RMS
{
    internal class RMSUsage
    {
        public int LingerTime { get; internal set; }
        public int Borrowed { get; internal set; }
        public string GroupByValue { get; internal set; }
        public string Password { get; internal set; }
        public int NumOfLicenses { get; internal set; }
        public DateTime? StartTime { get; internal set; }
        public bool IsHeld { get; internal set; }
        public string WorkstationName { get; internal set; }
        public string UserName { get; internal set; }

        public int TokenSharedBy { get; set; }

        public ILicenseInUse ToLicenseInUse()
        {
            ILicenseInUse res = new LicenseUsage();
            res.Borrowed = Borrowed;
            res.IsHeld = IsHeld;
            // Only the user name is passed on, wrapped in a new User.
            res.LicenseUser = new User(UserName);
            res.LingerTime = LingerTime;
            // StartTime must be set before this call, because Value throws
            // InvalidOperationException when it is null.
            res.LmStartTime = StartTime.Value;
            res.NumOfLicenses = NumOfLicenses;
            res.Password = Password;
            res.WorkstationName = WorkstationName;

            return res;
        }
    }
}
