/*
 * Submits a VerificationCode to check for the user given by AuthenticationID; Order sends
 * AuthenticationID first.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class CheckVerificationCodeRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public string AuthenticationID { get; set; }

		[DataMember(Order = 1)]
		public string VerificationCode { get; set; }
	}
}
