/*
 * Extends the shared license server base with an optional configuration request ID.
 */
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO
{
    public class LicenseServerConfiguration : LicenseServerBase
    {
        public int? ConfigurationRequestID { get; set; }
    }
}
