/*
 * Updates the default time zone string and its use flag; Order sends the flag first.
 */
using System.Runtime.Serialization;

namespace BravaTia.Server.Services.DataContracts
{
	[DataContract]
	public class UpdateDefaultTimeZoneSettingRequest : BaseRequest
	{
		[DataMember(Order = 0)]
		public bool UseDefaultTimeZoneSetting { get; set; }

		[DataMember(Order = 1)]
		public string DefaultTimeZoneSetting { get; set; }
	}
}
