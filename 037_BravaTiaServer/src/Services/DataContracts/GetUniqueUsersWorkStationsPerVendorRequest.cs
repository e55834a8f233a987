/*
 * Asks for unique users and workstations for a Vendor in a UTC time range whose end is nullable.
 */
using System;

namespace BravaTia.Server.Services.DataContracts
{
	public class GetUniqueUsersWorkStationsPerVendorRequest : BaseRequest
	{
		public GetUniqueUsersWorkStationsPerVendorRequest() {}

		#region Properties

		public DateTime StartTimeUTC { get; set; }
		public DateTime? EndTimeUTC { get; set; }
		public string Vendor { get; set; }

		#endregion
	}
}
