/*
 * Request that carries license file content, a target path and a host ID, plus the BrokerCommands
 * action to apply.
 */
using BravaTia.Server.Enums;

namespace BravaTia.Server.Services.DataContracts
{
    public class UploadLicenseFileRequest : BaseRequest
    {        
        public int HostID { get; set; }

        public string FilePath { get; set; }

        public string FileContent { get; set; }

        public BrokerCommands Action { get; set; }
    }
}
