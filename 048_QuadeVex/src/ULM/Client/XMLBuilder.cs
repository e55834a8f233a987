/*
 * Builds the XML sent to the server. It either stamps host details onto a message received from a
 * local process, or builds the agent's own alive message. Both put hostip and hostname attributes
 * on a SENDER element, so each outgoing message identifies the sending host.
 */
using System.Xml;

using QuadeVex.ULM.Client.VO;
using QuadeVex.ULM.Shared.Enums;

namespace QuadeVex.ULM.Client
{
    //--------------------------------------------------------------------
    public class XMLBuilder
    {
        //--------------------------------------------------------------------

        //--------------------------------------------------------------------
        public static string AddClientDetailsToExtMessage(string extensionMessage, HostDetails hostDetails)
        {
            // The empty string is the failure result; the caller treats it as nothing to send.
            string extMergedMessage = "";

            // reading an xml string:
            System.Xml.XmlDocument extMessageXML = new System.Xml.XmlDocument();
            try
            {
                extMessageXML.LoadXml(extensionMessage);
            }
            catch
            {
                // Any parse error is absorbed here and ends in the empty result.
                extMessageXML = null;
            }

            if (extMessageXML != null)
            {
                // Add sender Host name and IP to sender element
                XmlNodeList senderNodes = extMessageXML.GetElementsByTagName("SENDER");
                // Exactly one SENDER element anywhere in the document is required; with none or
                // several the result stays empty.
                if (senderNodes != null && senderNodes.Count == 1)
                {
                    XmlElement senderElement = (XmlElement)senderNodes[0];
                    // SetAttribute overwrites any hostip or hostname the local process had already
                    // written.
                    senderElement.SetAttribute("hostip", hostDetails.IPAddress.ToString());
                    senderElement.SetAttribute("hostname", hostDetails.HostName);

                    extMergedMessage = extMessageXML.OuterXml;
                }                
            }

            return extMergedMessage;
        }

        //--------------------------------------------------------------------

        //--------------------------------------------------------------------
        public static string BuildAgentAliveMessage(HostDetails hostDetails, int agentPort, int userIdleTime)
        {
            // The result is a ULM root holding a SENDER element and a MESSAGE element of type
            // ImAlive with two PARAM children. Port 7013 gives a listenport PARAM with text 7013,
            // followed by a useridletime PARAM.
            System.Xml.XmlDocument _xmlDoc = new System.Xml.XmlDocument();

            XmlElement _uomRoot = _xmlDoc.CreateElement("ULM");

            XmlElement _uomSender = _xmlDoc.CreateElement("SENDER");
            _uomSender.SetAttribute("hostip", hostDetails.IPAddress.ToString());
            _uomSender.SetAttribute("hostname", hostDetails.HostName);
            _uomRoot.AppendChild(_uomSender);

            XmlElement _messageElement = _xmlDoc.CreateElement("MESSAGE");
            // Enum ToString writes the member name, ImAlive.
            _messageElement.SetAttribute("type", MessageTypes.ImAlive.ToString());

            XmlElement _uomParameterElement = _xmlDoc.CreateElement("PARAM");

            _uomParameterElement.SetAttribute("type", "listenport");
            _uomParameterElement.InnerText = agentPort.ToString();
            _messageElement.AppendChild(_uomParameterElement);

            _uomParameterElement = _xmlDoc.CreateElement("PARAM");
            _uomParameterElement.SetAttribute("type", "useridletime");
            _uomParameterElement.InnerText = userIdleTime.ToString();
            _messageElement.AppendChild(_uomParameterElement);

            _uomRoot.AppendChild(_messageElement);
            _xmlDoc.AppendChild(_uomRoot);

            return _xmlDoc.OuterXml;
        }
        //--------------------------------------------------------------------
    }
    //--------------------------------------------------------------------

}
