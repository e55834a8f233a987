/*
 * Sends IPC messages through an IRemote proxy built from remoting configuration, taken either from
 * the default client setup or from a given config file. The proxy is resolved once in the
 * constructor and reused by every Publish call. A RemotingException from Publish reaches the
 * caller.
 */
using System.Runtime.Remoting;

namespace QuadeVex.BravaTia.Shared.IpcLib
{
    public class Publisher
    {
        private IRemote _remoteObject;

        public Publisher()
        {
            //Read the configuration
            RemotingHelper.ConfigureClient(typeof(IRemote));
            _remoteObject = (IRemote) RemotingHelper.GetObject(typeof(IRemote));            
        }

        public Publisher(string configFile)
        {
            RemotingConfiguration.Configure(configFile, true);
            _remoteObject = (IRemote) RemotingHelper.GetObject(typeof (IRemote));
        }

        /// <summary>
        /// Sends an IPC message
        /// </summary>
        /// <param name="e">the message</param>
        public void Publish(RemoteEventArgs e)
        {            
            try
            {                
                _remoteObject.Publish(e);                
            }
            catch (RemotingException)
            {                
                throw;
            }            
        }

    }
}
