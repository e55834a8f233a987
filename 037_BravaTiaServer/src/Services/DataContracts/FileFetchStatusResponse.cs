/*
 * Response that returns a FetchStatus together with a string of data.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class FileFetchStatusResponse: BaseResponse
    {
        public FetchStatus FetchStatus { get; set; }
        public string Data { get; set; }
    }
}
