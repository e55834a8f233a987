/*
 * Groups the request, result and helper types used by reporting, licensing and permission code,
 * most of them plain property bags. A few classes define real behavior. FeatureVendorServer orders
 * entries field by field, and SelectedStatisticsResponse derives usage percentages from its
 * counts. UserWorkstation compares user and workstation ignoring case, and WorkDay models one
 * day's working window and measures how much of an hour or a time range falls inside it. In the
 * data contract types only DataMember properties serialize, so the DateTime? UTC members beside
 * SlimDateTime ones stay on the server side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;
using SeltaNo.Shared;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// Pairs a denial count with the date it is grouped under; the constructor takes the count
    /// first, then the date.
    /// </summary>
    public class DenialsGroupByDate
    {
        public DenialsGroupByDate(long count, DateTime name)
        {
            this.Name = name;
            this.Count = count;
        }
        public virtual DateTime Name { get; set; }
        public virtual long Count { get; set; }
    }

    [DataContract]
    public class DenialChartRequest : BaseRequest
    {
        /// <summary>
        /// Kept out of the contract; only the SlimDateTime StartTime and EndTime travel in
        /// messages.
        /// </summary>
        [IgnoreDataMember]
        public virtual DateTime? StartTimeUTC { get; set; }


        [DataMember]
        public virtual SlimDateTime StartTime { get; set; }

        [IgnoreDataMember]
        public virtual DateTime? EndTimeUTC { get; set; }

        [DataMember]
        public virtual SlimDateTime EndTime { get; set; }

        [DataMember]
        public virtual string ServerName { get; set; }

        [DataMember]
        public virtual string Vendor { get; set; }

        [DataMember]
        public virtual List<string> UserNames { get; set; }

        [DataMember]
        public virtual List<string> Workstations { get; set; }

        [DataMember]
        public virtual List<FeatureVendorServer> Features { get; set; }

        [DataMember]
        public virtual string GroupBy { get; set; }

        [DataMember]
        public virtual bool GetTrueDenialsOnly { get; set; }

        [DataMember]
        public string SearchByError { get; set; }

        [DataMember]
        public List<DenialCategory> DenialCategories { get; set; }

        [DataMember]
        public List<LicenseTypes> LicenseTypes { get; set; }

        [DataMember]
        public List<string> AdditionalKey { get; set; }

        [DataMember]
        public List<int> GroupIDS { get; set; }
    }

    /// <summary>
    /// Holds a count with either a text key or a date key. The string and int constructors set
    /// Name, storing the int as its decimal text, while the DateTime constructors set DateName and
    /// leave Name null.
    /// </summary>
    public class DenialsGroupBy
    {
        public DenialsGroupBy(long count, string name)
        {
            this.Name = name;
            this.Count = count;
        }
        public DenialsGroupBy(long count, int name)
        {
            this.Name = name.ToString();
            this.Count = count;
        }
        public DenialsGroupBy(long count, DateTime name)
        {
            this.DateName = name;
            this.Count = count;
        }
        public DenialsGroupBy(long count, DateTime name, bool isDate)
        {
            this.DateName = name;
            this.Count = count;
        }
        public virtual string Name { get; set; }
        public virtual DateTime DateName { get; set; }
        public virtual long Count { get; set; }
    }

    public class FeaturePermission
    {
        public int? ID { get; set; }
        public string PERMISSION_NAME { get; set; }
        public int? VAL { get; set; }
        public string UNITS { get; set; }
        public string FEATURE_NAME { get; set; }
        public string KEYWORD_NAME { get; set; }
        public string KEYWORD_VALUE { get; set; }
    }

    /// <summary>
    /// Identifies a feature on a server by feature, version, vendor, server, license type and extra
    /// key; ToString lists all of them, and CompareTo orders entries by them.
    /// </summary>
    public class FeatureVendorServer : IComparable
    {
        public string Feature { get; set; }
        public string Version { get; set; }
        public string Vendor { get; set; }
        public string Server { get; set; }
        public int? ServerId { get; set; }
        public LicenseTypes? LicenseType { get; set; }
        public string AdditionalKey { get; set; }

        public override string ToString()
        {
            return $"[ServerId: {this.ServerId}, Server: {this.Server} Feature: {this.Feature}, Version: {this.Version}, Vendor: {this.Vendor}, License Type: {this.LicenseType}, AdditionalKey: {this.AdditionalKey}]";
        }

        /// <summary>
        /// Compares Feature, Version, Vendor, ServerId, Server, LicenseType and AdditionalKey in
        /// that order, moving on only while the result is 0. obj must be a non-null
        /// FeatureVendorServer: another type fails the cast, and null fails when its fields are
        /// read. For example, two entries with Feature "A", one with Version "1.0" and one with a
        /// null Version, compare as -1, so the versioned one sorts first.
        /// </summary>
        public int CompareTo(object obj)
        {
            var entry = (FeatureVendorServer)obj;

            int result = 0;

            // String fields use String.CompareTo, which is culture-sensitive; a null here sorts
            // after any non-null value, and two nulls tie.
            if(this.Feature != null)
            {
                result = entry.Feature == null ? -1 : this.Feature.CompareTo(entry.Feature);
            }
            else
            {
                result = entry.Feature == null ? 0 : 1;
            }

            if (result == 0)
            {
                // As with the other fields, a null Version sorts after a non-null one.
                if (this.Version != null)
                {
                    result = entry.Version == null ? -1 : this.Version.CompareTo(entry.Version);
                }
                else
                {
                    result = entry.Version == null ? 0 : 1;
                }

                if (result == 0)
                {
                    if (this.Vendor != null)
                    {
                        result = entry.Vendor == null ? -1 : this.Vendor.CompareTo(entry.Vendor);
                    }
                    else
                    {
                        result = entry.Vendor == null ? 0 : 1;
                    }
                    
                    if (result == 0)
                    {
                        // The numeric ServerId is compared before the Server name, so ids 2 and 10
                        // order as numbers whatever their names are.
                        if (this.ServerId.HasValue)
                        {
                            result = !entry.ServerId.HasValue ? -1 : this.ServerId.Value.CompareTo(entry.ServerId.Value);
                            
                        }
                        else
                        {
                            result = !entry.ServerId.HasValue ? 0 : 1;
                        }

                        if (result == 0)
                        {
                            if (this.Server != null)
                            {
                                result = entry.Server == null ? -1 : this.Server.CompareTo(entry.Server);
                            }
                            else
                            {
                                result = entry.Server == null ? 0 : 1;
                            }

                            if (result == 0)
                            {
                                // Unlike the string fields, Nullable.Compare places a null
                                // LicenseType before any value.
                                result = Nullable.Compare(this.LicenseType, entry.LicenseType);

                                if (result == 0)
                                {
                                    if (this.AdditionalKey != null)
                                    {
                                        result = entry.AdditionalKey == null ? -1 : this.AdditionalKey.CompareTo(entry.AdditionalKey);
                                    }
                                    else
                                    {
                                        result = entry.AdditionalKey == null ? 0 : 1;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return result;
        }
    }

    public class ChildGroupsRequest
    {
        public bool ShowDisabled { get; set; }
        public int? ParentID { get; set; }
        public Enums.PermissibleEntityType RequestSenderType { get; set; }
    }

    public class HostsPerPageRequest : UIRequestHeader
    {
        /// <summary>
        /// Passes the message straight to the UIRequestHeader constructor; HostGroupID stays null
        /// until it is set.
        /// </summary>
        public HostsPerPageRequest(string message) : base (message)
        {
        }
        public int? HostGroupID { get; set; }
    }

    public class LicensesInformationRequest
    {
        public string Server { get; set; }
        public string Vendor { get; set; }
        public string Feature { get; set; }
    }

    public class LicenseUsage2Request
    {
        public List<FeatureVendorServer> Features { get; set; }
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public string Resolution { get; set; }
        public bool SeparateCharts { get; set; }
        public bool IgnoreWeekends { get; set; }
    }

    /// <summary>
    /// Bundles what a license manager query returns: status with its description and date, plus the
    /// features, vendors and license server nodes, typed by interfaces from the plugin library.
    /// </summary>
    public class LMResult
    {
        public virtual LicenseManagerStatus Status { get; set; }

        public virtual string StatusDescription { get; set; }

        public DateTime StatusDateUTC { get; set; }

        public List<BravaTia.LicenseManager.Plugin.Common.ILicenseManagerFeature> Features { get; set; }

        public DateTime RequestTimeUTC { get; set; }

        public List<BravaTia.LicenseManager.Plugin.Common.IVendorDetails> Vendors { get; set; }

        public double LMVersion { get; set; }

        public List<BravaTia.LicenseManager.Plugin.Common.ILicenseManagerNode> LicenseServers { get; set; }
    }

    public class OptionPolicy
    {
        public string PolicyName { get; set; }
        public string PolicyString { get; set; }
        public string ValueName { get; set; }
        public int? ValueEnum { get; set; }
        public int? PolicyEnum { get; set; }
    }

    public class PerEntityFeatureDataRequest
    {
        public string Error { get; set; }
        public OptionFileFeature Feature { get; set; }
        public int OptFileID { get; set; }
    }

    public class PerEntityPermissionsData
    {
        /// <summary>
        /// name is the sixth argument, after featureName and before keywordName, which differs from
        /// the property order. The parameterless constructor leaves every property at its default.
        /// </summary>
        public PerEntityPermissionsData(int? id, string permissionName, int entityID, int? val, string featureName,
            string name, string keywordName, string keywordValue)
        {
            this.ID = id;
            this.PermissionName = permissionName;
            this.Entity_ID = entityID;
            this.Val = val;
            this.FeatureName = featureName;
            this.KeywordName = keywordName;
            this.KeywordValue = keywordValue;
            this.Name = name;
        }

        public PerEntityPermissionsData()
        {
        }

        public int? ID { get; set; }
        public string PermissionName { get; set; }
        public int Entity_ID { get; set; }
        public int? Val { get; set; }
        public string FeatureName { get; set; }
        public string KeywordName { get; set; }
        public string KeywordValue { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// UserID and ID carry no DataMember, so a serialized request supplies only the server, vendor,
    /// feature, version, license type and key.
    /// </summary>
    [DataContract]
    public class SelectedStatisticsRequest
    {
        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string VendorName { get; set; }

        [DataMember]
        public string FeatureName { get; set; }

        [DataMember]
        public string FeatureVersion { get; set; }

        [DataMember]
        public LicenseTypes? LicenseType { get; set; }

        [DataMember]
        public string AdditionalKey { get; set; }

        public int UserID { get; set; }

        public int ID { get; set; }
    }

    [DataContract]
    public class SelectedStatisticsResponse
    {
        public SelectedStatisticsResponse()
        {
        }

        /// <summary>
        /// Sets the three counts as non-null values; LicenseType and AdditionalKey keep their
        /// defaults and must be set separately.
        /// </summary>
        public SelectedStatisticsResponse(int requestID, string server, string vendor, string feature, string version,
            string product, long quantity, long used, long borrowed)
        {
            RequestID = requestID;
            ServerName = server;
            VendorName = vendor;
            FeatureName = feature;
            FeatureVersion = version;
            ProductName = product;
            Quantity = quantity;
            UsedLicenses = used;
            BorrowedLicenses = borrowed;

        }

        [DataMember]
        public int RequestID { get; set; }

        [DataMember]
        public string ServerName { get; set; }

        [DataMember]
        public string VendorName { get; set; }

        [DataMember]
        public string FeatureName { get; set; }

        [DataMember]
        public string FeatureVersion { get; set; }

        [DataMember]
        public string ProductName { get; set; }

        [DataMember]
        public long? Quantity { get; set; }

        [DataMember]
        public long? UsedLicenses { get; set; }

        [DataMember]
        public long? BorrowedLicenses { get; set; }

        /// <summary>
        /// A Quantity of -99 or 0 gives 0; otherwise it is used over quantity times 100, rounded to
        /// two places, so 3 used of 8 gives 37.5. A null Quantity passes both checks and, like a
        /// null UsedLicenses, makes the explicit cast to double throw. The empty setter lets
        /// deserialization succeed, but the value is always recomputed.
        /// </summary>
        [DataMember]
        public double? Usage
        {
            get => this.Quantity == -99 ? 0 : 
                this.Quantity  == 0? 0: Math.Round((double) this.UsedLicenses/(double) this.Quantity*100, 2);
            set { }
        }



        /// <summary>
        /// Follows the same rules as Usage but uses BorrowedLicenses: 2 borrowed of 8 gives 25.
        /// </summary>
        [DataMember]
        public double? BorrowUsage
        {
            get => this.Quantity == -99 ? 0 :
                this.Quantity == 0 ? 0 : Math.Round((double)this.BorrowedLicenses / (double)this.Quantity * 100, 2);
            set { }
        }

        [DataMember]
        public LicenseTypes LicenseType { get; set; }

        [DataMember]
        public string AdditionalKey { get; set; }
    }

    [DataContract]
    public class SessionRefresh
    {
        /// <summary>
        /// Defaults to requesting a refresh with an empty session id.
        /// </summary>
        public SessionRefresh()
        {
            this.Refresh = true;
            this.SessionID = "";
        }

        [DataMember]
        public string SessionID { get; set; }

        [DataMember]
        public bool Refresh { get; set; }
    }

    public class UsageTimeRequest
    {
        public PagingData Paging { get; set; }
        public DateTime? StartTimeUTC { get; set; }
        public DateTime? EndTimeUTC{ get; set; }
        public string ServerName { get; set; }
        public string Vendor { get; set; }
        public List<int> UserIDs { get; set; }
        public List<string> Products { get; set; }
        public List<int> ProjectIDS { get; set; }
        public List<int> GroupIDS { get; set; }
        public string Workstation{ get; set; }
    }

    public class UserPermissionCacheItem
    {
        public UserPermissionCacheItem()
        {
        }
        /// <summary>
        /// Stamps RecentAccessTime with local DateTime.Now at construction; the parameterless
        /// constructor leaves it at DateTime.MinValue.
        /// </summary>
        public UserPermissionCacheItem(int userid, string resName, Enums.ACLPermissionType permission)
        {
            this.UserID = userid;
            this.ResourceName = resName;
            this.PermissionType = permission;
            this.RecentAccessTime = DateTime.Now;
        }
        public int UserID { get; set; }
        public string ResourceName { get; set; }
        public Enums.ACLPermissionType PermissionType { get; set; }
        public DateTime RecentAccessTime { get; set; }
    }

    public class UsersForPageRequest : BaseRequest
    {
        public bool ShowDisabled { get; set; }
        public int? GroupID { get; set; }
        public int? RoleID { get; set; }
        public int? ProjectID { get; set; }
    }

    /// <summary>
    /// Two instances are equal when both names match ignoring case, so "USER1" on "PC1" equals
    /// "user1" on "pc1". Equals and GetHashCode agree, so instances can serve as dictionary or set
    /// keys.
    /// </summary>
    [DataContract]
    public class UserWorkstation : IEquatable<UserWorkstation>
    {
        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Workstation { get; set; }
        
        public bool Equals(UserWorkstation other)
        {
            if (ReferenceEquals(this, other))
            {
                return true;
            }

            if (this == null || other == null)
            {
                return false;
            }

            // Both UserName and Workstation of this instance must be non-null, because Equals is
            // called on them.
            return this.UserName.Equals(other.UserName, StringComparison.OrdinalIgnoreCase)
                   && this.Workstation.Equals(other.Workstation, StringComparison.OrdinalIgnoreCase);
        }
        
        public override bool Equals(object obj)
        {
            return this.Equals((UserWorkstation)obj);
        }
        
        public override int GetHashCode()
        {
            // The hash ignores case, matching Equals.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.UserName + this.Workstation);
        }
    }

    public class VendorDetails
    {
		public string Name { get; set; }
        public Enums.VendorStatus Status { get; set; }
        public string Error { get; set; }
        public string Version {get; set;}
    }

    public class VendorTotals
    {
        public string VendorName { get; set; }
        public int TotalNumber { get; set; }
    }

    public class VendorTotalsDateTo
    {
        public string VendorName { get; set; }
        public DateTime? DateToUTC { get; set; }
        public int TotalNumber { get; set; }
    }

    public class LicenseServerVendors
    {
        public LicenseServer Server { get; set; }

        public IList<VendorResponse> VendorsList { get; set; }
    }

    /// <summary>
    /// Describes one weekday's working window From..To within 00:00–24:00 and cannot change after
    /// construction. The constructor rejects From after To, or either value beyond 24 hours. It
    /// derives Duration plus the whole-hour bounds FromHour (truncated) and ToHour (rounded up),
    /// which IsWorkHour uses.
    /// </summary>
    public sealed class WorkDay
    {
        private static readonly int HoursInDay = 24;
        private static readonly TimeSpan StartOfDay = new TimeSpan(hours: 0, minutes: 0, seconds: 0);
        /// <summary>
        /// 24 hours is the latest allowed To; as a TimeSpan its Hours component is 0 and its Days
        /// component is 1.
        /// </summary>
        private static readonly TimeSpan EndOfDay = new TimeSpan(hours: HoursInDay, minutes: 0, seconds: 0);
        private static readonly TimeSpan Hour = TimeSpan.FromHours(1);

        /// <summary>
        /// Built once at type initialization by passing ConcurrentMemoize a lambda that creates a
        /// 00:00–24:00 WorkDay; GetWholeDay calls it.
        /// </summary>
        private static readonly Func<DayOfWeek, WorkDay> GetWholeDayInternal = global::SeltaNo.Shared.Extensions.ConcurrentMemoize((DayOfWeek day) => new WorkDay(day, StartOfDay, EndOfDay));

        public WorkDay(DayOfWeek day, TimeSpan from, TimeSpan to)
        {
            if (from > to)
            {
                throw new ArgumentOutOfRangeException($"{nameof(from)} > {nameof(to)}");
            }

            if (from.TotalHours > HoursInDay)
            {
                throw new ArgumentOutOfRangeException($"{nameof(from)}.{nameof(TimeSpan.TotalHours)} > {nameof(HoursInDay)}");
            }

            if (to.TotalHours > HoursInDay)
            {
                throw new ArgumentOutOfRangeException($"{nameof(to)}.{nameof(TimeSpan.TotalHours)} > {nameof(HoursInDay)}");
            }

            this.DayOfWeek = day;
            this.From = from;
            this.To = to;
            this.Duration = this.To - this.From;

            // From 08:30 and To 17:15 give FromHour 8 and ToHour 18, so hours 8 through 17 are
            // work hours; a To of exactly 17:00 gives ToHour 17, which excludes hour 17.
            this.FromHour = (int)from.TotalHours;
            this.ToHour = (int)Math.Ceiling(this.To.TotalHours);
        }

        public DayOfWeek DayOfWeek { get; }

        public TimeSpan From { get; }

        public TimeSpan To { get; }

        public TimeSpan Duration { get; }

        public bool IsWholeDay => this.From == StartOfDay && this.To == EndOfDay;

        private int FromHour { get; }

        private int ToHour { get; }

        /// <summary>
        /// Returns how much of the given clock hour falls inside the window. For 08:30–17:15, hour
        /// 8 gives 30 minutes, hour 17 gives 15 minutes and hours 9–16 give one hour each; an hour
        /// outside FromHour..ToHour-1 throws.
        /// </summary>
        public TimeSpan HourDuration(int hour)
        {
            if (!this.IsWorkHour(hour))
            {
                var tip = $"Hour {hour} is not working hour. Exptected value should be between {this.FromHour} and {this.ToHour}";
                throw new ArgumentOutOfRangeException(nameof(hour), hour, tip);
            }

            // Checked first because a To of 24:00 has Hours 0, so hour 0 would otherwise match the
            // To branch and yield zero.
            if (this.IsWholeDay)
            {
                return Hour;
            }

            // Returns the minutes and seconds of To past the start of its hour.
            if (hour == this.To.Hours)
            {
                var cutTo = new TimeSpan(this.To.Days, this.To.Hours, minutes: 0, seconds: 0);

                return this.To - cutTo;
            }

            if (hour == this.From.Hours)
            {
                var fromCut = new TimeSpan(this.From.Days, this.From.Hours + 1, minutes: 0, seconds: 0);

                return fromCut - this.From;
            }

            return Hour;
        }

        /// <summary>
        /// Measures the overlap between the window and the range from..to, where a missing bound
        /// stands for 00:00 or 24:00. For 08:30–17:15, from 12:00 to 20:00 gives 5h15m, a to of
        /// 07:00 alone gives zero, and no bounds give Duration.
        /// </summary>
        public TimeSpan ActiveTime(TimeSpan? from = null, TimeSpan? to = null)
        {
            // This is a lifted comparison: if either bound is null the result is false, so only
            // two given bounds in the wrong order throw.
            if (from > to)
            {
                throw new ArgumentException($"from > to. {nameof(from)} = {from}, {nameof(to)} = {to}");
            }

            if (!from.HasValue && !to.HasValue)
            {
                return this.Duration;
            }

            if (from != to && (to < this.From || from > this.To))
            {
                return TimeSpan.Zero;
            }

            var startTime = from ?? StartOfDay;
            var endTime = to ?? EndOfDay;

            // Clamps the range to the window by taking the later of the two starts and the earlier
            // of the two ends.
            var dayStarted = startTime > this.From ? startTime : this.From;
            var dayEnded = endTime < this.To ? endTime : this.To;

            return dayEnded - dayStarted;
        }


        /// <summary>
        /// Half-open: ToHour itself is excluded.
        /// </summary>
        public bool IsWorkHour(int hour)
        {
            return hour >= this.FromHour && hour < this.ToHour;
        }

        /// <summary>
        /// Also half-open: To itself is not work time, so 17:15 is outside an 08:30–17:15 day.
        /// </summary>
        public bool IsWorkTime(TimeSpan time)
        {
            return time >= this.From && time < this.To;
        }

        /// <summary>
        /// Throws on null. Start and end come from the JALDERENWeekDay and are validated by the
        /// constructor.
        /// </summary>
        public static WorkDay Create(JALDERENWeekDay jalderenWeekDay)
        {
            if (jalderenWeekDay == null)
            {
                throw new ArgumentNullException(nameof(jalderenWeekDay));
            }

            var fromTime = jalderenWeekDay.GetStartTime();
            var fromTo = jalderenWeekDay.GetEndTime();

            return new WorkDay(jalderenWeekDay.GetDayOfWeek(), fromTime, fromTo);
        }

        /// <summary>
        /// Returns the 00:00–24:00 WorkDay for the given day through GetWholeDayInternal.
        /// </summary>
        public static WorkDay GetWholeDay(DayOfWeek day)
        {
            return GetWholeDayInternal(day);
        }
    }
}
