/*
 * Declares a window-message text handler contract and callbacks for received messages and mail
 * success or failure.
 */
namespace BravaTia.Shared
{
    public interface IWinAPIMessageHandler
    {
        void AnalyzeWindowMessage(string message);
    }
    public delegate void OnReceive(string message);
    public delegate void MailSuccessDelegate();
    public delegate void MailErrorDelegate(string errorMessage);
}
