/*
 * Response for a file fetch config update that carries only the BaseResponse fields.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class UpdateFileFetchConfigResponse: BaseResponse
    {
    }
}
