using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One usage session as the report queries project it (AliasToBean fills it by property name)
    /// and as the usage-level algorithms consume it: NumOfLicenses in use from StartTimeUTC to
    /// EndTimeUTC. An EndTimeUTC of DateTime.MinValue marks a session that is still open.
    /// </summary>
    public class LicenseSession
    {
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public int NumOfLicenses { get; set; }

        /// <summary>
        /// The entity's START_TIME_UTC under its entity name; the same value as StartTimeUTC.
        /// </summary>
        public DateTime StartTime
        {
            get { return StartTimeUTC; }
            set { StartTimeUTC = value; }
        }

        /// <summary>
        /// The entity's END_TIME_UTC under its entity name; null (still open) is kept as
        /// DateTime.MinValue in EndTimeUTC.
        /// </summary>
        public DateTime? EndTime
        {
            get { return EndTimeUTC == DateTime.MinValue ? (DateTime?)null : EndTimeUTC; }
            set { EndTimeUTC = value ?? DateTime.MinValue; }
        }

        public string Cid { get; set; }
        public string Service { get; set; }
        public int ProcessId { get; set; }
        public string Workstation { get; set; }
        public string License { get; set; }
        public string LicenseVersion { get; set; }
        public string Vendor { get; set; }
        public LicenseTypes LicenseType { get; set; }
        public string AdditionalKey { get; set; }
        public string ServerAlias { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int ServerID { get; set; }
        public int LicenseID { get; set; }
        public bool ServerActive { get; set; }
        public DateTime? ServerLastSeen { get; set; }
        public User LicenseUser { get; set; }
        public Group LicenseGroup { get; set; }
        public int Users { get; set; }
        public string ClosedReason { get; set; }
        public DateTime? LastSeen { get; set; }
        public string UPID { get; set; }
        public string SessionString { get; set; }
    }
}
