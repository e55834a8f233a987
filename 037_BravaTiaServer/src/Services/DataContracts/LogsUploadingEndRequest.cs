/*
 * End request that takes all its fields from LogsUploadingBaseRequest.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingEndRequest : LogsUploadingBaseRequest
    {
    }
}
