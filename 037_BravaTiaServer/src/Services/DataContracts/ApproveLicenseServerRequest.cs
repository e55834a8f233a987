/*
 * Identifies a license server to approve by its Host and Port, and carries a ServerDescription for
 * it.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class ApproveLicenseServerRequest : BaseRequest
	{
		public ApproveLicenseServerRequest() {}

		#region Properties

		public string Host { get; set; }
		public int Port { get; set; }
		public string ServerDescription { get; set; }

		#endregion
	}
}
