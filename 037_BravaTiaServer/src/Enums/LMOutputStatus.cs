/*
 * Output processing states numbered 1 to 4, with no member equal to 0.
 */
namespace BravaTia.Server.Enums
{
    public enum LMOutputStatus
    {
        New = 1,
        OnProcess = 2,
        Done = 3,
        TooOldToBeProcessed = 4
    }
}
