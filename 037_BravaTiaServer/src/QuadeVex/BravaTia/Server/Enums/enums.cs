/*
 * Defines two enums: alert kinds numbered from 1, and line kinds numbered from 0, with Other as
 * the last kind.
 */
namespace QuadeVex.BravaTia.Server.Enums
{
    public enum AlertTypes
    {
        OrphanedLicense = 1,
        DoubledLicense = 2,
        IdleStation = 3,
        IdleProcess = 4
    };

    public enum FlexLMLineType
    {
        ServerPort = 0,
        VendorDaemonUp = 1,
        VendorDaemonDown = 2,
        LicensedProduct = 3,
        LicenseInUse = 4,
        StatusDate = 5,
        Other = 6,
    }

}
