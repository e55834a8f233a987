/*
 * Lifecycle state of a procurement. Aliases share one stored number, so Active, active and Valid
 * all map to 0.
 */
namespace BravaTia.LicenseManager.Plugin.Common.Enums
{
    public enum ProcurementStatus
    {
        Active = Valid,
        active = Valid,
        Valid = 0,
        Superseded = 1,
        Expire = Expired,
        Expired = 2,
        expired = Expired,
        SupersededAndExpired = 3,
        Future = 4,
        PendingActive = Future,
        NotYetStarted = Future,
        postUsage = 5,
    }
}
