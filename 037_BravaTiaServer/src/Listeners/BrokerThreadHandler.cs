/*
 * Wraps a BrokerThread for one customer and one host, forwarding start, stop, abort, join and
 * new-message calls to it, with the message type ignored. The single host context gets port 0;
 * with customer c1 and host h1 the thread is named Persist-Get-c1-h1-broker.
 */
using BravaTia.Server.Logic.Broker;
using BravaTia.Shared.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Listeners
{
    class BrokerThreadHandler : BaseThreadHandler, IThreadHandler
    {
        protected ThreadBase _thread;

        public BrokerThreadHandler(string custName, string host)
        {
            CustomerName = custName;
            NamePrefix = "Persist-Get-" + custName + "-" + host;
            HostsContext = new List<HostContext>();
            HostsContext.Add(new HostContext(host, 0));
            // CustomerName and HostsContext must be set before this line, since the thread's
            // constructor copies the hosts and finds the broker handler from them.
            _thread = new BrokerThread(this);
        }

        #region IThreadHandler Members

        public void NotifyOnNewMessage(MessageTypes type)
        {
            _thread.NotifyOnNewMessage();
        }

        public void Start()
        {
            _thread.Start();
        }

        public void Abort()
        {
            _thread.Abort();
        }

        public void RequestStop()
        {
            _thread.RequestStop();
        }

        public bool Join(int milisecTimeout)
        {
            return _thread.Join(milisecTimeout);
        }
        #endregion
    }
}
