/*
 * Returns one AuthenticationID string, marked as a data member of this data contract.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class AuthenticationIDResponse : BaseResponse
	{
		[DataMember]
		public string AuthenticationID { get; set; }
	}
}
