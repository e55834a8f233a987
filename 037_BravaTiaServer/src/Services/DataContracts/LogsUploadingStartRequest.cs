/*
 * Start request; only its type differs from LogsUploadingBaseRequest.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingStartRequest : LogsUploadingBaseRequest 
    {
    }
}
