/*
 * Asks for the valid keywords of one Feature in the option file given by OptionFileID.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class OptFileFeatureValidKeywordsRequest : BaseRequest
    {        
        public int OptionFileID { get; set; }
        public string Feature { get; set; }
    }
}
