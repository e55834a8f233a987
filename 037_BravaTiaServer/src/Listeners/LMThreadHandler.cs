/*
 * Wraps an LMThread for one customer's license-manager server, forwarding start, stop, abort, join
 * and new-message calls to it, with the message type ignored. The name prefix uses the server
 * description.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.Logic;
using BravaTia.Shared.Enums;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Listeners
{
    class LMThreadHandler : BaseThreadHandler, IThreadHandler
    {
        private readonly ThreadBase _thread;

        public LMThreadHandler(string custName, LMHandler lmHandler)
        {
            CustomerName = custName;
            NamePrefix = "Persist-Get-" + custName + "-" + lmHandler.ConfigServer.Description;
            HostsContext = new List<HostContext>();
            // One host context per configured host and port; the thread copies this list into its
            // query filter when constructed, so the list must be complete first.
            foreach (var item in lmHandler.ConfigServer.LMHosts)
            {
                HostsContext.Add(new HostContext(item.Hostname, item.Port));
            }
            // Construction may already start the thread if the handler is Ready at this point.
            _thread = new LMThread(this, lmHandler);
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
