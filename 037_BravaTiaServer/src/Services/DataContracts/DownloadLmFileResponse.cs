/*
 * Response that returns an integer TaskId next to the BaseResponse fields.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class DownloadLmFileResponse: BaseResponse
    {
        public int TaskId { get; set; }
    }
}
