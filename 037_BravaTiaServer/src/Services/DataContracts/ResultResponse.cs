/*
 * Base response carrying a boolean Status; ResetPasswordResponse extends it.
 */
using BravaTia.Shared.VO;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class ResultResponse : BaseResponse
	{
		[DataMember]
		public bool Status { get; set; }
	}
}
