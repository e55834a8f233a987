/*
 * Handler signature used by IRemote.OnEvent, taking a sender and RemoteEventArgs.
 */
namespace BravaTia.Shared.IpcLib
{
    public delegate void RemoteEventHandler(object sender, RemoteEventArgs e);
}
