/*
 * Severity levels for a message control: information, warning or error.
 */
namespace BravaTia.Server.Controls
{
    public enum MessageControlType
    {
        Info,
        Warning,
        Error
    }
}
