/*
 * Asks whether the user named by UserName is in the admin role.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class IsUserInAdminRoleRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string UserName { get; set; }
	}
}
