using System;

namespace BravaTia.Shared.IpcLib
{
	/// <summary>
	/// MarshalByRefObject, so the remote server calls RemoteOnEvent through a proxy back into this
	/// process rather than on a copy.
	/// </summary>
	[Serializable]
	internal sealed class EventSink : MarshalByRefObject
	{
		// Hold a reference to the remote object.
		private IRemote _remoteObject = null;
		
		// Raised when the RemoteObject has an event to
		// raise on the client.
		public event RemoteEventHandler OnEventLocally;
	
	    /// <summary>
	    /// Throws when no remote object is returned, so every constructed sink is attached to the
	    /// remote OnEvent.
	    /// </summary>
	    public EventSink()
		{
			// Get a reference to the remote object.
			_remoteObject = (IRemote)RemotingHelper.GetObject(typeof(IRemote));

			// Hook up the event to be forwarded
			if (_remoteObject != null)
				_remoteObject.OnEvent += 
					new RemoteEventHandler(this.RemoteOnEvent);			
			else		
				throw new ApplicationException("Could Not Register with Remote Object");					
		}

		// Called by the remote object when it has an event to raise on the
		// client.  This method then raises an event locally.
		public void RemoteOnEvent(object sender, RemoteEventArgs e)
		{
			// Forward this event locally passing a this pointer
			// for the event source	
			if(OnEventLocally != null)
				OnEventLocally(this, e);		
		}

		// Ensure this object lives indefinitely.
		public override object InitializeLifetimeService() {
		    // The server keeps this sink as a callback target, so an expiring lease would stop
		    // delivery.
		    return null;
		}
	}
}
