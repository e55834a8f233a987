/*
 * Request that carries the FileFetchConfig to store as the new setting.
 */
using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class UpdateFileFetchConfigRequest : BaseRequest
    {
        public FileFetchConfig FileFetchSettingToUpdate { get; set; }
    }
}
