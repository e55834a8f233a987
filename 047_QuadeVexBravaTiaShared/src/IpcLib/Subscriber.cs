using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;

namespace QuadeVex.BravaTia.Shared.IpcLib
{
    public class Subscriber
    {
        private EventSink _sink;
        private RemoteEventHandler _reHandler;        
        public event RemoteEventHandler OnEvent;
        
        private bool _subscribed;

        public void Subscribe()
        {
            // Remoting is configured and the sink is created only once, the first time this is
            // called.
            if (_sink == null)
            {
                RemotingHelper.ConfigureClient(typeof(IRemote));
                _sink = new EventSink();

                //initialize the event            
                _reHandler = new RemoteEventHandler(sink_OnEventLocally);
            }

            // The flag stops the handler from being added twice when Subscribe is called
            // repeatedly.
            if (!_subscribed)
            {
                //hook-up the event
                _sink.OnEventLocally += _reHandler;

                //update the flag
                _subscribed = true;
            }
        }

        public void Unsubscribe()
        {
            if (_sink != null)
            {
                //unhook the event
                _sink.OnEventLocally -= _reHandler;

                //update the flag
                _subscribed = false;
            }
        }

        private void sink_OnEventLocally(object sender, RemoteEventArgs e)
        {
            //check if the event has any subscribers
            if (OnEvent != null)
            {
                //fire the sink event || actually we are calling all
                //the registered subscribers of OnEvent event one by one
                RemoteEventHandler temp = null;
                // Each handler is called on its own, so one failing handler does not stop the
                // others.
                foreach (Delegate handler in OnEvent.GetInvocationList())
                {
                    try
                    {
                        temp = (RemoteEventHandler)handler;
                        temp(this, e);
                    }
                    catch (Exception)
                    {
                        // Any exception removes the failing listener; the loop goes on with the
                        // remaining handlers.
                        OnEvent -= temp; //remove bad listeners
                    }
                }
            }
        }
    }
}
