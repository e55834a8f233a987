using BravaTia.Shared.VO;
using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// One suspected double charge: a user's usage of a product family on a licence server whose
    /// tokens were reduced twice. Filled by name from the query's projection aliases; the
    /// *ServerTime/*UTC/DateTo values stay on the server, clients get the SlimDateTime fields.
    /// </summary>
    public class TokenFlexDoubleConsumption
    {
        public string Vendor { get; set; }
        public string ProductFamilyName { get; set; }

        [IgnoreDataMember]
        public DateTime? DateTo { get; set; }

        public SlimDateTime DeprecatedDate { get; set; }

        public string UserName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public int TokenRate { get; set; }
        public long Tokens { get; set; }

        /// <summary>
        /// The usage day, in the licence server's time.
        /// </summary>
        [IgnoreDataMember]
        public DateTime ReductionDateServerTime { get; set; }

        public SlimDateTime ReductionDate { get; set; }

        [IgnoreDataMember]
        public DateTime? FirstChargeDateUTC { get; set; }

        public SlimDateTime FirstChargeDate { get; set; }

        [IgnoreDataMember]
        public DateTime? SecondChargeDateUTC { get; set; }

        public SlimDateTime SecondChargeDate { get; set; }

        [IgnoreDataMember]
        public string LicenseServerTimeZone { get; set; }
    }
}
