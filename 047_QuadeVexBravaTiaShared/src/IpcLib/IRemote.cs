using System;

namespace QuadeVex.BravaTia.Shared.IpcLib
{
    /// <summary>
    /// Delegate for handling the RemoteEvent event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public delegate void RemoteEventHandler(object sender, RemoteEventArgs e);        

    /// <summary>
    /// Publishers call Publish, and subscribers receive the same message through OnEvent.
    /// </summary>
    public interface IRemote
    {
        /// <summary>
        /// Publishes a remote event
        /// </summary>
        /// <param name="e">the event args</param>
        void Publish(RemoteEventArgs e);

        /// <summary>
        /// occurs when a remote event is published
        /// </summary>
        event RemoteEventHandler OnEvent;
    }
}
