/*
 * Returns one group's own GroupVO details and a list of GroupVO objects for its parent groups.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class GroupDetailsResponse : BaseResponse
	{
		#region Properties

		public GroupVO BaseDetails { get; set; }

		public IList<GroupVO> ParentGroups { get; set; }

		#endregion
	}
}
