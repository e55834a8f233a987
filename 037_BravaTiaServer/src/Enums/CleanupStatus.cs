/*
 * Cleanup status: finished, in progress, or Both for either.
 */
namespace BravaTia.Server.Enums
{    
    public enum CleanupStatus
    {
        Finished,
        InProgress,
        Both
    }
}
