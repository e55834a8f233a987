/*
 * Sets the admin's UserName and Email plus a ChangeUser flag; Order serializes them in that
 * sequence.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class SetAdminRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string UserName { get; set; }

		[DataMember(Order = 1)]
		public string Email{ get; set; }

		[DataMember(Order = 2)]
		public bool ChangeUser { get; set; }

	}
}
