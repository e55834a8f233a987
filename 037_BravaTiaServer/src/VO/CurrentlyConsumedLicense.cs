using System;
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One checked-out license session as sent to clients; only DataMember members are serialized.
    /// </summary>
    [DataContract]
    public class CurrentlyConsumedLicense
    {
        /// <summary>
        /// Values of Borrowed (the BORROWED column of the usage rows: 1 borrowed, 0 checked out).
        /// </summary>
        public enum BorrowStatus : byte
        {
            NotBorrowed = 0,
            Borrowed = 1
        }

        private string _userIdleTime;

        [DataMember]
        public int SessionID { get; set; }

        [DataMember]
        public int Handle { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Session start time stored on broker. In case if LicInfo from is FNP and ActualStartTime is not provided or was not fetched by FNP we assume that actual start time is LmStartTimeUTC
        /// </summary>
        [IgnoreDataMember]
        public DateTime StartTimeUTC { get; set; }

        /// <summary>
        /// Session start time stored in BravaTia Server. Is used when start time from broker is not available
        /// </summary>
        [IgnoreDataMember]
        public DateTime LmStartTimeUTC { get; set; }

        [DataMember]
        public SlimDateTime StartTime { get; set; }
        [DataMember]
        public int LingerTime { get; set; }
        [DataMember]
        public int Borrowed { get; set; }
        [DataMember]
        public int NumOfLics { get; set; }
        [DataMember]
        public string FeatureName { get; set; }
        [DataMember]
        public string Vendor { get; set; }
        [DataMember]
        public string ProductName { get; set; }
        [DataMember]
        public string ServerName { get; set; }
        [DataMember]
        public string UserName { get; set; }
        [DataMember]
        public string FirstName { get; set; }
        [DataMember]
        public string LastName { get; set; }
        [DataMember]
        public string PhoneNumber { get; set; }
        [DataMember]
        public string Email { get; set; }
        [DataMember]
        public string IdleTime { get; set; }
        [DataMember]
        public string RecentIdleTime { get; set; }
        [DataMember]
        public string Version { get; set; }
        [DataMember]
        public string AdditionalKey { get; set; }
        [DataMember]
        public string IP { get; set; }
        [DataMember]
        public int Quantity { get; set; }
        [DataMember]
        public string HostIds { get; set; }
        [DataMember]
        public string ProjectName { get; set; }
        [DataMember]
        public string GroupName { get; set; }
        [DataMember]
        public string Duration { get; set; }
        [DataMember]
        public string LingerDueDate { get; set; }
        [DataMember]
        public bool CloseAppEnabled { get; set; }

        [DataMember]
        public bool RemoveLicenseEnabled { get; set; }

        [DataMember]
        public string LicenseType { get; set; }

        /// <summary>
        /// Determines is session is eligible for statistics graph or any other statistic report. for example in FNP in OUT Tokens case a new feature usage is added only after the E Transmission
        /// e.g  ... -8630 0 0 0 "OK" "TaskBar.exe" 1 0, or ... -9630 1 3 0 "FL" "BravaTia.FNP_Agent.exe" 0 0"
        /// In the graphs and UI sessions with "FL" should be considered as usual sessions while in statistics calculation we should consider session with "OK" status only.
        /// </summary>
        [DataMember]
        public char IsFeatureAccurate { get; set; }


        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string UserIdleTime
        {
            get { return _userIdleTime; }
            set { _userIdleTime = value; }
        }

        /// <summary>
        /// Has no DataMember attribute; inside a DataContract class it is not serialized.
        /// </summary>
        public int LicenseServerId { get; set; }
        /// <summary>
        /// In which license engine was the feature checked out e.g FNP, FlexNet etc.
        /// </summary>
        [IgnoreDataMember]
        public string LicenseServerType { get; set; }

        /// <summary>
        /// Also lacks DataMember, so it stays on the server side.
        /// </summary>
        public UserHeader USER { get; set; }

        [IgnoreDataMember]
        public int ProjectsSessionsCount { get; set; }

        /// <summary>
        /// Linger due date is the start time plus LingerTime seconds, e.g. a start of 10:00:00 with
        /// LingerTime 90 gives 10:01:30.
        /// </summary>
        public DateTime GetLingerDueDate()
        {
            // An unset LmStartTimeUTC is replaced by StartTimeUTC.
            DateTime startTime = (IsUnset(LmStartTimeUTC) ? StartTimeUTC : LmStartTimeUTC);
            return startTime.AddSeconds(LingerTime);
        }

        /// <summary>
        /// A date that was never set: DateTime.MinValue, or the SQL minimum date.
        /// </summary>
        public static bool IsUnset(DateTime date)
        {
            return date == DateTime.MinValue || date == System.Data.SqlTypes.SqlDateTime.MinValue.Value;
        }

        [IgnoreDataMember]
        public DateTime? AgentUserLastHearbeatUTC { get; set; }

        [DataMember]
        public SlimDateTime AgentUserLastHearbeat { get; set; }

        /// <summary>
        /// Computed on each read: true only when a heartbeat exists and is younger than
        /// ActiveAgentUser.Interval.
        /// </summary>
        [DataMember]
        public bool IsAgentUserOnline
        {
            get
            {
                if (AgentUserLastHearbeatUTC.HasValue)
                {
                    DateTime utcNow = DateTime.UtcNow;                    

                    // Compares against UtcNow, so the heartbeat must be stored in UTC.
                    return utcNow.Subtract(AgentUserLastHearbeatUTC.Value) < ActiveAgentUser.Interval;
                }

                return false;
            }

            // Empty setter lets deserialization assign the member; the value is discarded.
            set
            {
            }
        }
    }
}
