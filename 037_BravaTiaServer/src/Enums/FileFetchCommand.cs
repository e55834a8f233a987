/*
 * Direction of a file fetch: download or upload.
 */
namespace BravaTia.Server.Enums
{
    public enum FileFetchCommand       
    {
        Download ,
        Upload
    }
}
