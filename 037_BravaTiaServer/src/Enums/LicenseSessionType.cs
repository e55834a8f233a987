/*
 * Session start and end as +1 and -1, so they are signed values.
 */
namespace BravaTia.Server.Enums
{
    public enum LicenseSessionType
    {
        Start = 1,
        End = -1
    }
}
