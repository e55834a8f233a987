/*
 * Alert severities from 0; Error is an alias equal to Alert.
 */
namespace BravaTia.Server.Enums
{
    public enum AlertSeverity
    {
        Alert,
        Warning,
        Notice,
        System,
        Error = Alert
    }
}
