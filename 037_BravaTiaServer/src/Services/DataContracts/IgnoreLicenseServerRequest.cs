/*
 * Identifies, by Host and Port only, a license server to ignore.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class IgnoreLicenseServerRequest : BaseRequest
	{
		public IgnoreLicenseServerRequest() {}

		#region Properties

		public string Host { get; set; }
		public int Port { get; set; }

		#endregion
	}
}
