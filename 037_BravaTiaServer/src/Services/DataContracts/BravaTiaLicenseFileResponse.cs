/*
 * Returns license files as a list of strings, one entry per file's content.
 */
using System.Collections.Generic;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class BravaTiaLicenseFileResponse : BaseResponse
	{
		#region Properties

		public List<string> LicenseFilesContent { get; set; }

		#endregion
	}
}
