/*
 * Gives the minimal view of a license server (ID, Name and IsEnabled), as listed by
 * LicenseServersListResponse.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class SlimLicenseServer
	{
        public SlimLicenseServer() {}

        #region Properties

        [DataMember]
        public int ID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        #endregion
	}

    
}
