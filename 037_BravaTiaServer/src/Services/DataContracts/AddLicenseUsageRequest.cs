/*
 * Uploads usage for one LicenseID as two lists: LicenseInUse sessions, each with user,
 * workstation, start and end, linger time and license count, and DenialForUpload entries, each
 * with user, workstation, time, DenialType, count and error message.
 */
using System;
using System.Collections.Generic;
using BravaTia.Shared.Public.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class AddLicenseUsageRequest : BaseRequest
	{
		public AddLicenseUsageRequest()
		{
		}

		#region Properties

		public int LicenseID { get; set; }

		public List<LicenseInUse> Sessions { get; set; }

		/// <summary>
		/// Travels in the same request as Sessions, so one upload can report both kinds of record.
		/// </summary>
		public List<DenialForUpload> Denials { get; set; }

		#endregion
	}

	public class LicenseInUse
	{
		public LicenseInUse()
		{
		}

		#region Properties

		public string UserName { get; set; }
		public int LingerTime { get; set; }
		public DateTime StartTime { get; set; }
		public DateTime EndTime { get; set; }
		public int NumOfLicenses { get; set; }
		public string WorkstationName { get; set; }
		
		#endregion
	}

	public class DenialForUpload
	{
		public DenialForUpload()
		{
		}

		#region Properties

		public string UserName { get; set; }
		public DateTime DenialTime { get; set; }
		public DenialType DenialType { get; set; }
		public string WorkstationName { get; set; }
		public int NumOfLicenses { get; set; }
		public string ErrorMsg { get; set; }

		#endregion
	}
}
