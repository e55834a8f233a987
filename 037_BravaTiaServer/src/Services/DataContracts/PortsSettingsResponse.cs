/*
 * Returns the listener ports of five endpoints (agent, UI, broker, admin API service and router
 * service), each paired with a flag saying whether that port uses SSL.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
	public class PortsSettingsResponse : BaseResponse
	{
		#region Properties

		public int AgentListenerPort { get; set; }
		public bool AgentListenerPortUseSSL { get; set; }

		public int UIListenerPort { get; set; }
		public bool UIListenerPortUseSSL { get; set; }

		public int BrokerListenerPort { get; set; }
		public bool BrokerListenerPortUseSSL { get; set; }

		public int AdminAPIServicePort { get; set; }
		public bool AdminAPIServicePortUseSSL { get; set; }

		public int RouterServicePort { get; set; }
		public bool RouterServicePortUseSSL { get; set; }

		#endregion
	}
}
