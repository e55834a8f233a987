/*
 * Describes a license server by its ID and Description, together with its LMHostsIDs list.
 */
using System.Collections.Generic;
using BravaTia.Shared.Public.Enums;

namespace BravaTia.Server.Services.DataContracts
{
	public class LicenseServerDC
	{
		#region Properties

		public int ID { get; set; }
		public string Description { get; set; }
		public List<int> LMHostsIDs { get; set; }

		#endregion
	}
}
