/*
 * Adds a Message string to the Status flag inherited from ResultResponse.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class ResetPasswordResponse : ResultResponse
	{
		[DataMember]
		public string Message { get; set; }
	}
}
