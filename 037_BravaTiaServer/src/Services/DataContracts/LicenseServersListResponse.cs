/*
 * Returns license servers as SlimLicenseServer entries, each giving only ID, name and enabled
 * state.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class LicenseServersListResponse : BaseResponse
	{
		#region Properties
		
        [DataMember]
        public List<SlimLicenseServer> LicenseServersList { get; set; }
		
		#endregion
	}
}
