/*
 * Parses one XML message once, in the constructor, and then answers questions about it. It reports
 * the MESSAGE type and the TARGET process ID, and builds a new ClosedProcess record for
 * closed-process notices. If parsing or type detection throws, the document is dropped and the
 * type stays Unknown, so later queries fall back to their defaults.
 */
using System;

using System.Xml;

using QuadeVex.ULM.Shared;
using QuadeVex.ULM.Shared.Enums;
using QuadeVex.ULM.Client.VO;

namespace QuadeVex.ULM.Client
{
    //--------------------------------------------------------------------
    public class XmlAnalyzer
    {
        //-----------------------------------------------------
        XmlDocument _xmlDoc;
        MessageTypes _typeOfMessage;
        //-----------------------------------------------------
        public XmlAnalyzer(string message)
        {
            _typeOfMessage = MessageTypes.Unknown;
            _xmlDoc = new System.Xml.XmlDocument();
            // Type detection sits inside the same try, so a MESSAGE without a type attribute, or
            // with a name not in MessageTypes, also drops the document, not only malformed XML.
            try
            {
                _xmlDoc.LoadXml(message);
                _typeOfMessage = GetTypeOfMessage();
            }
            catch
            {
                _xmlDoc = null;
            }
        }

        //-----------------------------------------------------
        public MessageTypes TypeOfMessage
        {
            get { return _typeOfMessage; }
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        MessageTypes GetTypeOfMessage()
        {
            MessageTypes typeOfMessage = MessageTypes.Unknown;

            if (_xmlDoc != null)
            {
                XmlNodeList _messageNodes = _xmlDoc.GetElementsByTagName("MESSAGE");
                // Exactly one MESSAGE element is required; with none or several the type is
                // Unknown.
                if (_messageNodes.Count == 1)
                {
                    string typeString = _messageNodes[0].Attributes["type"].Value;
                    // The parse ignores case, so imalive matches ImAlive; an unknown name throws,
                    // and the constructor catches it.
                    typeOfMessage = (MessageTypes)Enum.Parse(typeof(MessageTypes), typeString, true);
                }
            }

            return typeOfMessage;
        }

        //-----------------------------------------------------
        public int GetTargetProcessID()
        {
            // -1 means no target: either no parsed document, or not exactly one TARGET element.
            int processID = -1;

            if (_xmlDoc == null)
            {
                return processID;
            }

            XmlNodeList targetNodes = _xmlDoc.GetElementsByTagName("TARGET");
            if (targetNodes != null && targetNodes.Count == 1)
            {
                // A missing process_id attribute or a non-numeric value throws to the caller.
                processID = Convert.ToInt32(targetNodes[0].Attributes["process_id"].Value);
            }

            return processID;
        }
        //-----------------------------------------------------

        //-----------------------------------------------------
        public ClosedProcess GetClosedProcess()
        {
            ClosedProcess p = null;
            // Only this type gets a record; passing this check also means the document parsed and
            // has exactly one MESSAGE element.
            if (_typeOfMessage == MessageTypes.RecentlyClosedProcess)
            {
                XmlNodeList messageNodes = _xmlDoc.GetElementsByTagName("MESSAGE");

                string executablePath = ""; 
                // An XPath starting with // searches from the document root, so the MESSAGE
                // context node does not narrow it; a missing parameter keeps the default set
                // above.
                XmlNode executablePathNode = messageNodes[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='executablepath']");
                if (executablePathNode != null)
                {
                    executablePath = executablePathNode.InnerText;
                }

                string documentPath = ""; 
                XmlNode documentPathNode = messageNodes[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='docpath']");
                if (documentPathNode != null)
                {
                    documentPath = documentPathNode.InnerText;
                }

                ShutdownReasons closeReason = ShutdownReasons.Unknown;
                XmlNode reasonNode = messageNodes[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='reason']");
                if (reasonNode != null)
                {
                    // Matched without regard to case; an unknown reason name throws to the caller.
                    closeReason = (ShutdownReasons)Enum.Parse(typeof(ShutdownReasons), reasonNode.InnerText, true);
                }

                DateTime closedtime = DateTime.MinValue;
                XmlNode closedtimeNode = messageNodes[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='closingtime']");
                if (closedtimeNode != null)
                {
                    // The text is parsed as a double and converted by Tools.Num2Date; without this
                    // parameter the time stays DateTime.MinValue.
                    closedtime = Tools.Num2Date(Convert.ToDouble(closedtimeNode.InnerText));
                }

                // Each call builds a new record and so takes a new ID from ClosedProcess's
                // counter.
                p = new ClosedProcess(executablePath, documentPath, closedtime, closeReason);
            }

            return p;
        }
        //-----------------------------------------------------
    }
    //--------------------------------------------------------------------

}
