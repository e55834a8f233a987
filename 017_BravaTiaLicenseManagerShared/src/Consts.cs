/*
 * Holds the shared text that stands for a date that never expires.
 */
namespace BravaTia.LicenseManager.Shared
{
    public class Consts
    {
        public const string PERMANENT_DESCRIPTION = "permanent"; 
    }
}
