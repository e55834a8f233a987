using System;
using System.Xml;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Shared.VO;

namespace QuadeVex.BravaTia.Client
{
    /// <summary>
    /// a class to perform operations related to messages ( xml analysis )
    /// </summary>
    public class XmlAnalyzer
    {
        private XmlDocument _xmlDoc;
        private MessageTypes _typeOfMessage;

        public XmlAnalyzer(string message)
        {
            _typeOfMessage = MessageTypes.UNKNOWN;

            _xmlDoc = new XmlDocument();
          
            try
            {
                _xmlDoc.LoadXml(message);
                // Runs only after LoadXml succeeds. If the type attribute is missing or not a
                // MessageTypes name, the throw lands in the catch, so the type stays UNKNOWN and
                // the document is discarded.
                _typeOfMessage = GetTypeOfMessage();

            }
            catch
            {
                _xmlDoc = null;
                
            }
        }

        public MessageTypes TypeOfMessage { get { return _typeOfMessage; } }

        /// <summary>
        /// Get the type of message the document contains.look at QuadeVex.BravaTia.Shared.Enums.MessageTypes for the identifiers
        /// </summary>        
        private MessageTypes GetTypeOfMessage()
        {
            MessageTypes resultMessageType = MessageTypes.UNKNOWN;
            if (_xmlDoc != null)
            {
                XmlNodeList messageNodes = _xmlDoc.GetElementsByTagName("MESSAGE");
                // Zero or several MESSAGE elements leave the type UNKNOWN rather than guessing
                // which one counts.
                if (messageNodes.Count == 1)
                {
                    string messageType = messageNodes[0].Attributes["type"].Value;
                    resultMessageType = (MessageTypes)Enum.Parse(typeof(MessageTypes), messageType, true);
                }
            }
            return resultMessageType;
        }

        /// <summary>
        /// for Shutting messages, get a ClosedProcess object to be entered to the database
        /// </summary>
        public ClosedProcess GetClosedProcess()
        {
            ClosedProcess cp = null;

            // Only Shutting messages yield an object; every other type, including UNKNOWN from
            // unparsable XML, returns null, so _xmlDoc is never touched when it is null.
            if (_typeOfMessage == MessageTypes.Shutting)
            {
                XmlNodeList messageNodes = _xmlDoc.GetElementsByTagName("MESSAGE");
                string executablePath = "";
                // The path starts with //, so it searches from the document root, not from the
                // MESSAGE node. Each query returns the first matching PARAM anywhere under
                // ULM/MESSAGE.
                XmlNode exeNode = messageNodes[0].SelectSingleNode(@"//ULM/MESSAGE/PARAM[@type='executablepath']");
                if (exeNode != null)
                {
                    executablePath = exeNode.InnerText;
                }

                string docpath = "";
                XmlNode docNode = messageNodes[0].SelectSingleNode(@"//ULM/MESSAGE/PARAM[@type='docpath']");
                if (docNode != null)
                {
                    docpath = docNode.InnerText;
                }

                ShutdownReasons reason = ShutdownReasons.NORMAL;
                XmlNode reasonNode = messageNodes[0].SelectSingleNode(@"//ULM/MESSAGE/PARAM[@type='reason']");
                if (reasonNode != null)
                {
                    // Case-insensitive parse, so "normal" and "NORMAL" both match. An unknown
                    // reason text throws out of this method.
                    reason = (ShutdownReasons) Enum.Parse(typeof(ShutdownReasons),reasonNode.InnerText,true);
                }

                // DateTime.MinValue marks a message that carried no closing time.
                DateTime closingTime = DateTime.MinValue;
                XmlNode closingTimeNode = messageNodes[0].SelectSingleNode(@"//ULM/MESSAGE/PARAM[@type='closingtime']");
                if (closingTimeNode != null)
                {
                    closingTime = Tools.Num2Date(Convert.ToDouble(closingTimeNode.InnerText));
                }

                cp = new ClosedProcess(executablePath, docpath, closingTime, reason);
            }

            return cp;
        }
    }
}
