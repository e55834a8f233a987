/*
 * Reads a broker configuration message: the host comes from the details element's machineName, and
 * an embedded XML document comes from its brokerXml attribute.
 */
using System;
using System.Xml;

namespace BravaTia.Server.VO.BrokerMessages
{
    class BrokerConfigurationMessage : BaseBrokerMessage
    {
        #region Properties

        public XmlDocument BrokerXml { get; set; }

        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            SendingPort = "0";
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/MESSAGE//details");
                SendingHost = details.Attributes["machineName"].Value;
            }
            // Set even for a null message, so FixUtcMessageTime can later convert it to the
            // server's time zone.
            _serverUTCtime = DateTime.UtcNow;
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/MESSAGE//details");
                BrokerXml = new XmlDocument();
                string s = details.Attributes["brokerXml"].Value;
                // Strips CDATA markers anywhere in the text before loading, so "<![CDATA[<a/>]]>"
                // becomes "<a/>". LoadXml throws XmlException if what remains is not well-formed.
                s = s.Replace("<![CDATA[", "").Replace("]]>", "");
                BrokerXml.LoadXml(s);
            }
        }
    }
}
