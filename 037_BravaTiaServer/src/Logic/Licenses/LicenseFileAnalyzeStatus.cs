/*
 * Outcomes of comparing a license file, with fixed values 1 to 4.
 */
namespace BravaTia.Server.Logic.Licenses
{
    internal enum LicenseFileAnalyzeStatus
    {
        Delete = 1,
        Same  = 2,
        New = 3,
        Update = 4
    }
}
