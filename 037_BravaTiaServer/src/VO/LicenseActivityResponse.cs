/*
 * Describes one license usage session for the caller: feature, host, user and project details,
 * start and end, license count, idle time and usage durations. It is serialized under the contract
 * name LicenseActivity, so clients see that name and not the class name. Times come in pairs: the
 * UTC DateTime is marked IgnoreDataMember and stays in server code, while a SlimDateTime copy is
 * what gets sent. The two are separate properties, and nothing here keeps them in step.
 */
using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO
{
    [DataContract(Name = "LicenseActivity")]
    public class LicenseActivityResponse
    {
        [DataMember]
        public int     ID { get; set; }
        [DataMember]
        public string  FeatureName { get; set; }
        [DataMember]
        public string  FeatureVersion { get; set; }
        [DataMember]
        public string  HostId { get; set; }
        [DataMember]
        public string  ProductName { get; set; }
        [DataMember]
        public string  ServerDescription { get; set; }
        [DataMember]
        public string  Vendor { get; set; }
        [DataMember]
        public string  UserName { get; set; }
        [DataMember]
        public string  FirstName { get; set; }
        [DataMember]
        public string  LastName { get; set; }
        [DataMember]
        public string  Email { get; set; }
        [DataMember]
        public string  Hostname { get; set; }
        [DataMember]
        public string  ProjectName { get; set; }
        [DataMember]
        public string  GroupName { get; set; }
        [DataMember]
        public string  IP { get; set; }

        [IgnoreDataMember]
        public DateTime  StartTimeUTC { get; set; }
        [DataMember]
        public Shared.VO.SlimDateTime StartTime { get; set; }

        /// <summary>
        /// A null value is allowed here, and the serialized EndTime is set on its own.
        /// </summary>
        [IgnoreDataMember]
        public DateTime?  EndTimeUTC { get; set; }
        [DataMember]
        public Shared.VO.SlimDateTime EndTime { get; set; }

        [DataMember]
        public int       NumberOfLicenses { get; set; }
        [DataMember]
        public string    IdleTime { get; set; }
        [DataMember]
        public double    UsageTime { get; set; }
        [DataMember]
        public double    FilterUsageTime { get; set; }
        [DataMember]
        public double    TokenUsageTime { get; set; }
        [DataMember]
        public double    TokenFilterUsageTime { get; set; }
        [DataMember]
        public string    LicenseType { get; set; }
        [DataMember]
        public string    AdditionalKey { get; set; }
        [DataMember]
        public int       Borrowed { get; set; }
        [DataMember]
        public char      IsFeatureAccurate { get; set; }
        /// <summary>
        /// In which license engine was the feature checked out e.g FNP or FlexNet
        /// </summary>
        [DataMember]
        public string    Source { get; set; }

        /// <summary>
        /// Not serialized, so only the server code that fills this object sees it.
        /// </summary>
        [IgnoreDataMember]
        public int ProjectsSessionsCount { get; set; }
    }
}
