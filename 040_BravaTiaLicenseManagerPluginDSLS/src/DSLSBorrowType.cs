/*
 * Tells whether a borrowed license is tied to a workstation or a user.
 */
namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public enum DSLSBorrowType
    {
        Unknown = 0,
        Workstation = 1,
        User = 2
    }
}
