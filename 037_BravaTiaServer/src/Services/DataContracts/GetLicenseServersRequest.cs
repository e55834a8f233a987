/*
 * Asks for license servers, with flags to include disabled and deleted ones; as bools both default
 * to false.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class GetLicenseServersRequest : BaseRequest
	{
		public GetLicenseServersRequest() {}

		#region Properties

		[DataMember]
		public bool IncludeDisabled { get; set; }

		[DataMember]
		public bool IncludeDeleted { get; set; }

		#endregion
	}
}
