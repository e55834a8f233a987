/*
 * Request and response pair for listing groups. The request says whether disabled groups are
 * included and which entity type is asking, and the response returns the groups with a total
 * count.
 */
using BravaTia.Server.VO;
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class GroupsListRequest : BaseRequest
    {
        //
        // Summary:
        //     If to include disabled 
        public bool ShowDisabled { get; set; }
        public Enums.PermissibleEntityType RequestSenderType { get; set; }
    }
	
    public class GroupsListResponse: BaseResponse
    {
        public IList<GroupVO> Groups { get; set; }
        public int TotalNumber { get; set; }
    }

}
