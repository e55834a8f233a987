using BravaTia.Server.Enums;
using System;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// One edge of a session: at TimeUTC, NumOfLicenses start (TypeOfSession Start, +1) or end
    /// (End, -1).
    /// </summary>
    public class LicenseSessionDate
    {
        public DateTime TimeUTC { get; set; }
        public int NumOfLicenses { get; set; }
        public LicenseSessionType TypeOfSession { get; set; }
    }
}
