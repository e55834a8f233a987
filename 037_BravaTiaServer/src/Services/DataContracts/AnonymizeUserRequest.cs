/*
 * Request naming, by UserID, the one user to anonymize.
 */
namespace BravaTia.Server.Services.DataContracts
{
	public class AnonymizeUserRequest : BaseRequest
	{
		public AnonymizeUserRequest() {}

		#region Properties

		public int UserID { get; set; }

		#endregion
	}
}
