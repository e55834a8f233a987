/*
 * Response that returns a FileFetchConfig in FileFetchConfigSetting.
 */
using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class GetFileFetchConfigResponse : BaseResponse
    {        
        public FileFetchConfig FileFetchConfigSetting { get; set; }
    }
}
