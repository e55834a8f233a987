/*
 * Sends a list of ExcludedDenial entries, each giving a license server ID, a denial error message
 * and an optional major error code.
 */
using System.Collections.Generic;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class ExcludedDenial
	{
        public int LicenseServerID { get; set; }

        public string DenialErrorMsg { get; set; }

        public int? DenialMajorErr { get; set; }
    }

	public class ExcludedDenialsRequest : BaseRequest
	{
		public ExcludedDenialsRequest() {}

		#region Properties

		public List<ExcludedDenial> ExcludedDenials { get; set; }

		#endregion
	}
}
