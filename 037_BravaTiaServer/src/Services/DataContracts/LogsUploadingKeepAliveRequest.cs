/*
 * Keep-alive request with only the inherited host, port and time fields.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingKeepAliveRequest : LogsUploadingBaseRequest
    {
    }
}
