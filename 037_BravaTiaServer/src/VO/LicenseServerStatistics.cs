/*
 * Holds one license server's status, usage totals and flags as a data contract, with paired
 * members that convert between the serialized form and string or single-character codes.
 * ServerStatus and ServerStat share two backing fields, and each setter refreshes the other, so
 * whichever is set last decides both. The char members HasLicenseFileRaw, Enable,
 * RelatedServersExistRaw and IsTokenEnabledRaw are not data members; they read and write the bool
 * or enum members that are serialized.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.VO
{
    [DataContract]
    public class LicenseServerStatistics
    {
        /// <summary>
        /// Text form of _status, kept in step by both the ServerStatus and ServerStat setters.
        /// </summary>
        private string _stat;

        private LicenseManagerStatus _status;

        [DataMember]
        public int ServerID { get; set; }

        [DataMember]
        public string ServerDescription { get; set; }

        [DataMember]
        public string LicenseType { get; set; }

        [DataMember]
        public LicenseManagerStatus ServerStatus
        {
            get => _status;
            set
            {
                _status = value;
                _stat = _status.ToString();
            }
        }

        /// <summary>
        /// Not a data member. The string is stored as given, but the status is set to Disconnected
        /// unless the text is exactly a defined LicenseManagerStatus name; null and numeric strings
        /// that TryParse would accept also fall back to Disconnected.
        /// </summary>
        public string ServerStat
        {
            get => _stat;
            set
            {
                _stat = value;
                if (!System.Enum.TryParse(_stat, out _status) || !System.Enum.IsDefined(typeof(LicenseManagerStatus), _stat))
                {
                    _status = LicenseManagerStatus.Disconnected;
                }
            }
        }

        [DataMember]
        public string ServerStatusDesc { get; set; }

        public System.DateTime? ServerStatusDateUTC { get; set; }
        [DataMember]
        public SlimDateTime ServerStatusDate { get; set; }

        [DataMember]
        public string ServerLM { get; set; }

        [DataMember]
        public string TimeZone { get; set; }

        [DataMember]
        public bool HasLicenseFile { get; set; }
        public char HasLicenseFileRaw
        {
            get => HasLicenseFile ? '1' : '0';
            // Only '1' reads as true; any other char, such as '0' or a space, stores false.
            set => HasLicenseFile = value == '1';
        }

        [DataMember]
        public LicenseServerEnableStatus EnableStatus { get; set; }

        /// <summary>
        /// The getter maps False to '0', True to '1', and Unknown or any other value to '2'. The
        /// setter turns any char other than '0' or '1' into Unknown, so '2' round-trips to Unknown.
        /// </summary>
        public char Enable
        {
            get
            {
                switch (EnableStatus)
                {
                    case LicenseServerEnableStatus.False:
                        return '0';
                    case LicenseServerEnableStatus.True:
                        return '1';
                    default:
                        return '2';
                }
            }
            set
            {
                switch (value)
                {
                    case '0':
                        EnableStatus = LicenseServerEnableStatus.False;
                        break;
                    case '1':
                        EnableStatus = LicenseServerEnableStatus.True;
                        break;
                    default:
                        EnableStatus = LicenseServerEnableStatus.Unknown;
                        break;
                }
            }
        }

        [DataMember]
        public int TotalUsed { get; set; }

        [DataMember]
        public int TotalBorrowed { get; set; }

        [DataMember]
        public bool IsUnlimited { get; set; }

        [DataMember]
        public long? TotalQuantity { get; set; }

        [DataMember]
        public IList<LicenseServerHostDetails> Hosts { get; set; }

        [DataMember]
        public double UsagePercent
        {
            // Gives a fraction that is not scaled by 100: 30 used of 120 gives 0.25, and a null or
            // zero quantity gives 0. The empty setter lets the member deserialize, but the value
            // is always recomputed.
            get =>  TotalQuantity != null && TotalQuantity != 0 && TotalQuantity != null ? TotalUsed / (double)TotalQuantity : 0;
            set { }
        }

        [DataMember]
        public bool PermissionToAdministerServer { get; set; }

        [DataMember]
        public char ConfigurationIsDirty { get; set; }

        public System.DateTime? RecentSuccessfulQueryDateUTC { get; set; }
        [DataMember]
        public SlimDateTime RecentSuccessfulQueryDate { get; set; }

        [DataMember]
        public bool IsCandidate { get; set; }

        [DataMember]
        public bool RelatedServersExist { get; set; }

        [DataMember]
        public string LMHandlerState { get; set; }


        public char RelatedServersExistRaw
        {
            get => RelatedServersExist ? '1' : '0';
            set => RelatedServersExist = value == '1';
        }

        [DataMember]
        public bool IsTokenEnabled { get; set; }

        public char IsTokenEnabledRaw
        {
            get => IsTokenEnabled ? '1' : '0';
            set => IsTokenEnabled = value == '1';
        }

        [DataMember]
        public bool ExistTokenPendingUnassignedFeatures { get; set; }

        [DataMember]
        public bool ExistTokenPendingProductFamilies { get; set; }

        [IgnoreDataMember]
        public char ServerSideSampling { get; set; }

        /// <summary>
        /// With forExport true it returns readable text: BaseBuilder.NOT_AVAILABLE when there is no
        /// quantity, "Unlimited" when IsUnlimited is set, and otherwise the number. With forExport
        /// false it returns the codes "-2" and "-99" in place of the first two. A missing quantity
        /// takes precedence over IsUnlimited.
        /// </summary>
        public string GetRepresentableQuantity(bool forExport)
        {
            return !TotalQuantity.HasValue
                ? (forExport ? BaseBuilder.NOT_AVAILABLE : "-2")
                : IsUnlimited
                    ? (forExport ? "Unlimited" : (-99).ToString())
                    : TotalQuantity.ToString();
        }
    }
}
