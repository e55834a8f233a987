/*
 * Response listing the licence manager files that can be downloaded, each as an LmFileForDownload.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace BravaTia.Server.Services.DataContracts
{
    public class LMFilesResponse : BaseResponse
    {
        public List<LmFileForDownload> LmFilesForDownload { get; set; }
    }
}
