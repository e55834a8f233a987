/*
 * Runs a listener whose port and secure flag come from the logging settings of the "none"
 * customer, and which answers every message with an empty response. Registering and unregistering
 * supervisor events and joining threads are passed straight to the persister of the listener's
 * async HTTP server.
 */
using System.Collections.Concurrent;
using BravaTia.Server.Logic;
using BravaTia.Shared;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Listeners
{
    internal class BrokersListener : ListenerBase
    {
        public BrokersListener() : base()
        {

        }
        public override void Start()
        {
            // -1 and false are the fallback values given to these config lookups.
            _port = CustomerMapper.Map["none"].Config.GetInt("logging_listener_port", -1);
            _useSSL = CustomerMapper.Map["none"].Config.GetBool("logging_listener_secure", false);

            // Allows a single consumer thread; all three fields are set before base.Start runs.
            _maxNumberOfConsumerThreads = 1;
            base.Start();
        }

        public override ResponseToRequest AnalyzeMessage(string message, string senderIP, string customerName, bool messageWasEnctypted, AuthenticationDto authentication)
        {
            return new ResponseToRequest();
        }

        public void RegisterLmSupervisorEvents(string customerName)
        {
            _httpserverAsync.Persister.RegisterLmSupervisorEvents(customerName);
        }

        public void UnRegisterLmSupervisorEvents(string customerName)
        {
            _httpserverAsync.Persister.UnRegisterLmSupervisorEvents(customerName);
        }

        internal override void Stop()
        {
            base.Stop();
        }

        internal void JoinThreads()
        {
            _httpserverAsync.Persister.JoinThreads();
        }

    }
}
