/*
 * Produces XML message strings under a ULM root whose SENDER element carries the host IP, host
 * name, user name and session ID from a HostDetails. Three static builders create fresh documents
 * that differ only in the MESSAGE type and, for the alive message, one PARAM child. The fourth
 * method instead stamps the same four sender attributes into message text supplied by the caller.
 * Results are the documents' OuterXml text, which holds no XML declaration.
 */
using QuadeVex.BravaTia.Shared.Enums;
using QuadeVex.BravaTia.Client.VO;
using System.Xml;

namespace QuadeVex.BravaTia.Client
{
    public class XMLBuilder
    {

        /// <summary>
        /// Returns the extension message with sender details set, or an empty string if the text
        /// does not parse or does not hold exactly one SENDER element.
        /// </summary>
        public static string AddClientDetailsToExtMessage(string extensionMessage, HostDetails hostDetails)
        {
            string result = "";
            XmlDocument xmlMessage = new XmlDocument();
            // Clearing the resolver keeps LoadXml from fetching external DTDs or entities that the
            // incoming text references.
            xmlMessage.XmlResolver = null;
            try
            {
                xmlMessage.LoadXml(extensionMessage);
            }
            catch
            {
                // Any parse failure, such as malformed or empty text, is swallowed here and leads
                // to the empty result.
                xmlMessage = null;
            }

            if (xmlMessage!=null)
            {
                XmlNodeList senderNodes = xmlMessage.GetElementsByTagName("SENDER");
                if (senderNodes != null && senderNodes.Count == 1)
                {
                    XmlElement element = (XmlElement)senderNodes[0];
                    // SetAttribute replaces any value the sender already supplied for these names,
                    // so the caller's HostDetails always wins.
                    element.SetAttribute("hostip", hostDetails.IPAddress);
                    element.SetAttribute("hostname", hostDetails.HostName);
                    element.SetAttribute("username", hostDetails.UserName);
                    element.SetAttribute("sessionid", hostDetails.SessionID);

                    result = xmlMessage.OuterXml;
                }
            }

            return result;
        }
        /// <summary>
        /// Example: userIdleTime 300 yields &lt;ULM&gt;&lt;SENDER hostip=... /&gt;&lt;MESSAGE
        /// type="Extension"&gt;&lt;PARAM
        /// type="useridletime"&gt;300&lt;/PARAM&gt;&lt;/MESSAGE&gt;&lt;/ULM&gt;.
        /// </summary>
        public static string BuildAgentAliveMessage(HostDetails hostDetails, int userIdleTime)
        {
            XmlDocument xmlMessage = new XmlDocument();

            XmlElement ULMElement = xmlMessage.CreateElement("ULM");
            XmlElement senderElement = xmlMessage.CreateElement("SENDER");
            senderElement.SetAttribute("hostip", hostDetails.IPAddress);
            senderElement.SetAttribute("hostname", hostDetails.HostName);
            senderElement.SetAttribute("username", hostDetails.UserName);
            senderElement.SetAttribute("sessionid", hostDetails.SessionID);
            ULMElement.AppendChild(senderElement);

            XmlElement messageElement = xmlMessage.CreateElement("MESSAGE");
            messageElement.SetAttribute("type", MessageTypes.Extension.ToString());
            XmlElement paramElement = xmlMessage.CreateElement("PARAM");
            paramElement.SetAttribute("type", "useridletime");
            paramElement.InnerText = userIdleTime.ToString();
            messageElement.AppendChild(paramElement);
            ULMElement.AppendChild(messageElement);

            xmlMessage.AppendChild(ULMElement);

            return xmlMessage.OuterXml;

        }


        /// <summary>
        /// Request with an empty MESSAGE typed by the LicenseSettings enum name; the SENDER block
        /// is built the same way as in the other builders.
        /// </summary>
        public static string BuildGetLicenseServerInfoMessage(HostDetails hostDetails)
        {
            XmlDocument xmlMessage = new XmlDocument();

            XmlElement ULMElement = xmlMessage.CreateElement("ULM");
            XmlElement senderElement = xmlMessage.CreateElement("SENDER");
            senderElement.SetAttribute("hostip", hostDetails.IPAddress);
            senderElement.SetAttribute("hostname", hostDetails.HostName);
            senderElement.SetAttribute("username", hostDetails.UserName);
            senderElement.SetAttribute("sessionid", hostDetails.SessionID);
            ULMElement.AppendChild(senderElement);

            XmlElement messageElement = xmlMessage.CreateElement("MESSAGE");
            messageElement.SetAttribute("type", MessageTypes.LicenseSettings.ToString());
            ULMElement.AppendChild(messageElement);

            xmlMessage.AppendChild(ULMElement);

            return xmlMessage.OuterXml;

        }

        /// <summary>
        /// Same envelope as BuildGetLicenseServerInfoMessage, but the MESSAGE type is the
        /// ProductsSettings name.
        /// </summary>
        public static string BuildGetActiveProductsMessage(HostDetails hostDetails)
        {
            XmlDocument xmlMessage = new XmlDocument();

            XmlElement ULMElement = xmlMessage.CreateElement("ULM");
            XmlElement senderElement = xmlMessage.CreateElement("SENDER");
            senderElement.SetAttribute("hostip", hostDetails.IPAddress);
            senderElement.SetAttribute("hostname", hostDetails.HostName);
            senderElement.SetAttribute("username", hostDetails.UserName);
            senderElement.SetAttribute("sessionid", hostDetails.SessionID);
            ULMElement.AppendChild(senderElement);

            XmlElement messageElement = xmlMessage.CreateElement("MESSAGE");
            messageElement.SetAttribute("type", MessageTypes.ProductsSettings.ToString());
            ULMElement.AppendChild(messageElement);

            xmlMessage.AppendChild(ULMElement);

            return xmlMessage.OuterXml;

        }

    }
}
