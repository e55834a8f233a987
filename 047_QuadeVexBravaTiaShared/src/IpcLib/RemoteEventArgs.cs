using System;

namespace QuadeVex.BravaTia.Shared.IpcLib
{    

    /// <summary>
    /// Represents a serializable event arguments that is 
    /// distributed by remotting infrastructure
    /// </summary>
    [Serializable()]
    public class RemoteEventArgs : System.EventArgs
    {

        private int _recipientProcessID;        
        /// <summary>
        /// The message receiver
        /// </summary>
        public int RecipientProcessID
        {
            get { return _recipientProcessID; }            
        }
        private string _messageXML;        
        /// <summary>
        /// The messaage
        /// </summary>
        public string MessageXML { get { return _messageXML; } }
        
        /// <summary>
        /// Creates a new instance of the object
        /// </summary>
        /// <param name="processID">the message receiver process</param>
        /// <param name="messageXML">the message</param>
        public RemoteEventArgs(int processID, string messageXML)
        {
            // Both null and an empty string are rejected, so every instance carries a non-empty
            // message.
            if (string.IsNullOrEmpty(messageXML))
            {
                throw new ApplicationException("messageXML is null");
            }
            this._recipientProcessID = processID;            
            this._messageXML = messageXML;
        }

        /// <summary>
        /// The text puts the message first and the recipient process ID last, separated by "|", so
        /// "&lt;a/&gt;" for process 12 gives "&lt;a/&gt;|12".
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}|{1}", MessageXML, RecipientProcessID.ToString());
        }
    }
}
