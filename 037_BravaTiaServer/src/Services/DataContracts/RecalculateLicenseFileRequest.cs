/*
 * Asks to recalculate the license file of the server given by ServerId.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class RecalculateLicenseFileRequest : BaseRequest
	{
		#region Properties

        public int ServerId { get; set; }

        #endregion
	}
}
