/*
 * Returns the default time zone as a string together with a flag saying whether that default is to
 * be used.
 */
using System.Runtime.Serialization;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class DefaultTimeZoneSettingsResponse : BaseResponse
	{
		[DataMember]
		public string DefaultTimeZoneSetting { get; set; }

		[DataMember]
		public bool UseDefaultTimeZoneSetting { get; set; }
	}
}
