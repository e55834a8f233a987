/*
 * Asks to attach an Email to the user given by AuthenticationID; the Order values serialize
 * AuthenticationID first.
 */
using BravaTia.Server.DAL.Domain;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class AddUserEmailRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string AuthenticationID { get; set; }

		[DataMember(Order = 1)]
		public string Email { get; set; }
	}
}
