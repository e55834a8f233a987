/*
 * Holds the UI, agent, broker, API and router ports as strings, each paired with its own SSL flag.
 */
namespace BravaTia.Server.VO
{
    public class PortsData
    {
        public string UIPort { get; set; }
        public bool UISSL { get; set; }
        public string AgentPort { get; set; }
        public bool AgentSSL { get; set; }
        public string BrokerPort { get; set; }
        public bool BrokerSSL { get; set; }
        public string APIServicePort { get; set; }
        public bool ApiListenerSSL { get; set; }
        public string RouterServicePort { get; set; }
        public bool RouterListenerSSL { get; set; }
    }
}
