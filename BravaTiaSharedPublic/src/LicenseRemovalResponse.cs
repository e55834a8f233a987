/*
 * Pairs a success flag with a message, both set by the constructor and still settable afterwards;
 * ToString joins them into one line, e.g. "Succeded: False, Message: denied".
 */
namespace BravaTia.Shared.Public
{
    /// <summary>
    /// Result of removing (killing) one license session.
    /// </summary>
    public class LicenseRemovalResponse
    {
        public LicenseRemovalResponse(bool succeded, string message)
        {
            Succeded = succeded;
            Message = message;
        }

        public bool Succeded { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return $"Succeded: {Succeded}, Message: {Message}";
        }
    }
}
