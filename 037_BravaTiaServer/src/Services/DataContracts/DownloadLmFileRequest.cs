/*
 * Request that names the LM file to download through FileToDownload.
 */
namespace BravaTia.Server.Services.DataContracts
{
    public class DownloadLmFileRequest : BaseRequest
    {
        public LmFileForDownload FileToDownload { get; set; }
    }
}
