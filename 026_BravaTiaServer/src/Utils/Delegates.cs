/*
 * Callbacks reporting a mail failure with its message, or success.
 */
namespace BravaTia.Server.Utils
{    
    public delegate void MailErrorDelegate(string errorMessage);    
    public delegate void MailSuccessDelegate();
}
