/*
 * Returns the UserAuthenticationID string of the user set as admin.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class SetAdminResponse : BaseResponse
	{
		[DataMember]
		public string UserAuthenticationID { get; set; }
	}
}
