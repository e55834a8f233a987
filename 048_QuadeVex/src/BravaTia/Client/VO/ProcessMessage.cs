/*
 * Holds a message from the server together with the ID of the local process it must be sent to;
 * both values are fixed at creation.
 */
namespace QuadeVex.BravaTia.Client.VO
{
    public class ProcessMessage
    {
        private int _procID;
        private string _message;

        public ProcessMessage(int processID, string message)
        {
            this._procID = processID;
            this._message = message;
        }

        public int ProcessID { get { return this._procID; } }

        public string Message { get { return this._message; } }
    }
}
