/*
 * Holds an XML message and a recipient process ID as serializable, read-only event data whose
 * message must be non-empty when it is built.
 */
using System;

namespace BravaTia.Shared.IpcLib
{
	[Serializable()]
	public class RemoteEventArgs : EventArgs
	{
		private int _recipientProcessID;
		private string _messageXML;

		public int RecipientProcessID
		{
			get { return _recipientProcessID; }
		}
	
		public string MessageXML
		{
			get { return _messageXML; }			
		}
	
		public RemoteEventArgs(int processID, string messageXML)
		{
            if (string.IsNullOrEmpty(messageXML))
            {
                throw new ApplicationException("messageXML is null");
            }
            _recipientProcessID = processID;
			_messageXML = messageXML;				
		}

		public override string ToString()
		{
			// Message comes first, then the ID, e.g. "<m/>|42" for messageXML "<m/>" and processID
			// 42.
			return string.Format("{0}|{1}", MessageXML, RecipientProcessID.ToString());
		}

	}
}
