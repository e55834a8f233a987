/*
 * Sends events through an IRemote proxy. Each constructor first sets up remoting, from the default
 * setup or a given file, and then gets the proxy. Publish hands each event to that proxy.
 */
using System.Runtime.Remoting;

namespace BravaTia.Shared.IpcLib
{
	public class Publisher
	{
		private IRemote _remoteObject = null;
		
		//uses default Remoting configuration file		
		public Publisher()
		{			
			RemotingHelper.ConfigureClient(typeof(IRemote));
			_remoteObject = (IRemote)RemotingHelper.GetObject(typeof(IRemote));
		}
		//uses custom configuration file
		public Publisher(string configFile)
		{
			RemotingConfiguration.Configure(configFile, true);			
			_remoteObject = (IRemote)RemotingHelper.GetObject(typeof(IRemote));
		}
		//publish an event
		public void Publish(RemoteEventArgs e)
		{
			try
			{
				_remoteObject.Publish(e);
			}
			catch(RemotingException)
			{
                // Rethrows with the original stack trace, so callers see the same remoting
                // failure.
                throw;		
			}
		}
	}
}
