/*
 * Hosts an event hub over a .NET Remoting IPC channel. ConfigureServer registers the channel and
 * exposes one shared RemoteServer at "RemoteServer.rem", where clients subscribe to OnEvent.
 * Publish calls each subscriber in turn and drops any whose call throws.
 */
using System;
using System.Collections;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Reflection;
using System.Security.Principal;

namespace BravaTia.Shared.IpcLib
{
	[Serializable()]	
	public class RemoteServer: MarshalByRefObject, IRemote
	{		
		public event RemoteEventHandler OnEvent;
		
		public void Publish(RemoteEventArgs e)
		{
			InvokeSubscribers(e);
		}

		private void InvokeSubscribers(RemoteEventArgs e)
		{
			if(OnEvent != null)
			{
				
				//cast link list to delegate type
				RemoteEventHandler invoker = null;
				// GetInvocationList returns a snapshot, so removing a handler inside the loop does
				// not disturb iteration, and each subscriber is called on its own.
				foreach (Delegate d in OnEvent.GetInvocationList())
				{
					try
					{
						invoker = (RemoteEventHandler)d;
						invoker.Invoke(this,e);
					}
					catch(Exception tIEx)
					{
						//subscriber has not be deactivated.
						//remove remote channel. Prevents this 
						//from blocking other subscribers
						OnEvent -= invoker;
						Console.WriteLine(tIEx.Message);
						Console.WriteLine(tIEx.StackTrace);
					}
				}
			}
		}

		public override object InitializeLifetimeService()
		{			
			// A null lease keeps the singleton alive indefinitely, so its subscriber list is not
			// lost when a lease expires.
			return null;
		}
		
		public static void ConfigureServer()
		{
            Hashtable props = new Hashtable();
            props["portName"] = "localhost:9090";
            props["name"] = string.Empty;
            // Restricts channel access to the account running the server.
            props["authorizedGroup"] = WindowsIdentity.GetCurrent().Name;

            
            BinaryServerFormatterSinkProvider binServerProvider = new BinaryServerFormatterSinkProvider();
            // Full filtering lets the server deserialize delegates passed by clients when they
            // subscribe to OnEvent.
            binServerProvider.TypeFilterLevel = TypeFilterLevel.Full;
		
            BinaryClientFormatterSinkProvider binClientProvider = new BinaryClientFormatterSinkProvider();


            IpcChannel c = new IpcChannel(props, binClientProvider, binServerProvider);
		    // The true argument asks for a secured channel.
		    ChannelServices.RegisterChannel(c, true);    

		
            // Expose an object for remote calls.		
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemoteServer),
                "RemoteServer.rem", WellKnownObjectMode.Singleton);

            // Display the information about the channel.
            Console.WriteLine("Channel Priority {0}:", c.ChannelPriority);
            ChannelDataStore data = (ChannelDataStore)c.ChannelData;
            foreach (string uri in data.ChannelUris)
                Console.WriteLine("The channel URI is {0}.", uri);
			
		}
    }
}
