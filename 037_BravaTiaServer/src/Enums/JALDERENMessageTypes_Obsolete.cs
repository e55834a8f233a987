/*
 * Message types numbered from 1, with no member equal to 0.
 */
namespace BravaTia.Server.Enums
{
  public enum JALDERENMessageTypes_Obsolete
  {
    OrphanedLicense = 1,
    DoubledLicense = 2,
    IdleStation = 3,
    IdleProcess = 4
  }
};
