/*
 * Lists the kinds of line that license server status output is sorted into: server, license file,
 * vendor daemon, usage, reservation, expiration and header lines, plus a general Other kind.
 */
namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    /// <summary>
    /// Kinds of lines recognized in license server status output.
    /// </summary>
    public enum FlexLMLineType
    {
        ServerPort,
        LicenseFiles,
        LicenseServerStatus,
        VendorDaemonUp,
        VendorDaemonDown,
        VendorError,
        LicensedProduct,
        VersionInUse,
        LicenseInUse,
        NodeLockedInUse,
        FloatingInUse,
        StatusDate,
        VendorDaemonStatus,
        HeaderEnd,
        LMgrdStopped,
        Reservation,
        VendorEnd,
        ExpirationWarning,
        ExpirationTitle,
        ExpirationUnderLine,
        VendorString,
        Other
    }
}
