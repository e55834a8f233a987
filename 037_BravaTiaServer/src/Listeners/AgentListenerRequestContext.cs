using BravaTia.Server.Logic;
using BravaTia.Server.Logic.Licensing;
using BravaTia.Server.DAL.Repositories;

namespace BravaTia.Server.Listeners
{
    /// <summary>
    /// What an agent request handler needs about the request and the server state.
    /// </summary>
    internal sealed class AgentListenerRequestContext
    {
        public XmlAnalyzer Analyzer { get; set; }
        public bool IsLightVersion { get; set; }
        public bool IsLiveMonitoringVersion { get; set; }
        public CustomerMapper CustomerMapper { get; set; }
        public BravaTiaLicensingManager LicensingManager { get; set; }
        public string JalderenVersion { get; set; }
        public ISessionProducer SessionProducer { get; set; }
        public string SenderIP { get; set; }
        public bool UseAcl { get; set; }
    }
}
