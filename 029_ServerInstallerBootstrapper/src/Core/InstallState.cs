/*
 * Names the stages of an install run: detection results, applying, applied, failure and
 * cancellation.
 */
namespace Server.Installer.Bootstrapper.Core
{
    public enum InstallState
    {
        Initializing,
        DetectedAbsent,
        DetectedPresent,
        DetectedNewer,
        Configuring,
        Applying,
        Applied,
        Failed,
        ApplyingCancel,
        Canceled
    }
}
