/*
 * Common base for log uploading responses that adds nothing to BaseResponse.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class LogsUploadingBaseResponse: BaseResponse
    {
    }
}
