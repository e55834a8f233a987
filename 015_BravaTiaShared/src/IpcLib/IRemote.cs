/*
 * Contract pairing a Publish method and an OnEvent event, both carrying RemoteEventArgs.
 */
namespace BravaTia.Shared.IpcLib
{
    public interface IRemote
    {
        void Publish(RemoteEventArgs e);

        event RemoteEventHandler OnEvent;
    }
}
