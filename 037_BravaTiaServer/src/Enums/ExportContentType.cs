/*
 * Export content is either plain text or a link.
 */
namespace BravaTia.Server.Enums
{
    public enum ExportContentType
    {
        Text, Link
    }
}
