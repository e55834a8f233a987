/*
 * Asks to reset UserName's password, flagging whether an admin started the reset.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class ResetPasswordRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string UserName { get; set; }

		[DataMember(Order = 1)]
		public bool IsResetByAdmin { get; set; }
	}
}
