using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The distinct asset infos (additional keys) of node-locked licenses.
    /// </summary>
    public class GetNNUAssetInfoListResponse : BaseResponse
    {
        public IList<string> AssetInfoList { get; set; }
    }
}
