/*
 * Asks for a group's user total by GroupId, optionally counting disabled users.
 */
namespace BravaTia.Server.Services.DataContracts
{
	public class GroupTotalUsersRequest:BaseRequest
	{
		#region Properties

		public int GroupId { get; set; }

		public bool IncludeDisabled { get; set; }

		#endregion
	}
}
