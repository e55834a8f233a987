using System;
using System.Runtime.Serialization;

namespace BravaTia.Server.VO.TokenFlex
{
    /// <summary>
    /// A TokenFlex enabled licence server as the token computation and the admin API list it.
    /// TimeZone (the server's local day) stays on the server.
    /// </summary>
    public class TokenFlexLicenseServer
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool ServerSideSampling { get; set; }

        [IgnoreDataMember]
        public TimeZoneInfo TimeZone { get; set; }

        public DateTime? RecentSuccessfulQueryDateUTC { get; set; }
    }
}
