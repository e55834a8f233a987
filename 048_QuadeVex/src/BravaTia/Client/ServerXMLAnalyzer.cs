/*
 * Turns a server reply string into a list of message objects. ReadMessages loads the XML, finds
 * every MESSAGE element, reads its type attribute and sends it to a builder for that type. CONFIRM
 * and REJECT become a ProcessMessage with the process id and rewrapped XML. LICENSESERVERINFO
 * becomes a list of LicenseData, ACTIVEPRODUCTS an ActiveProducts wrapping the node, and
 * GETAGENTPOLICY an AgentPolicy. ERROR is logged. Null results are dropped, so the returned list
 * holds mixed runtime types that callers must check one by one.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using QuadeVex.BravaTia.Client.VO;
using QuadeVex.BravaTia.Shared.Enums;

using log4net;

namespace QuadeVex.BravaTia.Client
{
    public class ServerXMLAnalyzer
    {
        /// <summary>
        /// Static, so every instance writes to one logger, registered under the
        /// AgentApplicationContext type rather than this class.
        /// </summary>
        private static readonly ILog _logger = LogManager.GetLogger(typeof(AgentApplicationContext));

        /// <summary>
        /// Returns an empty list for unparsable input instead of throwing; each element's runtime
        /// type follows its message type.
        /// </summary>
        public List<Object> ReadMessages(string message)
        {
            List<object> messages = new List<object>();
            XmlDocument doc = new XmlDocument();
            try
            {

                doc.LoadXml(message);
                XmlNodeList messageNodes = doc.GetElementsByTagName("MESSAGE");
                if (messageNodes != null)
                {
                    for (int i = 0; i < messageNodes.Count; i++)
                    {
                        // Messages are analyzed in document order, and each one's result keeps
                        // that position in the list.
                        object messObj = AnalyzeMessage(messageNodes[i]);
                        if (messObj != null)
                        {
                            messages.Add(messObj);
                        }
                    }

                }

            }
            catch
            {
                // A failure stops the loop, whether it is malformed XML, an unknown type name or a
                // bad attribute inside a builder. Results gathered before it are still returned,
                // so the caller may get a partial list.
                doc = null;
            }
            
            return messages;
        }


        /// <summary>
        /// Returns null for ERROR and for any type without a case, such as NOP; ReadMessages then
        /// leaves it out.
        /// </summary>
        private object AnalyzeMessage(XmlNode messageNode)
        {
            object retObj = null;
        
            MessageTypes messageType = GetTypeOfMessage(messageNode);
            switch (messageType)
            {
                case MessageTypes.CONFIRM:
                case MessageTypes.REJECT:
                    ProcessMessage process = GetProcessMessage(messageNode);
                    retObj = process;
                    break;
                case MessageTypes.LICENSESERVERINFO:
                    List<LicenseData> license = GetLicenseData(messageNode);
                    retObj = license;
                    break;
                case MessageTypes.ACTIVEPRODUCTS:
                    ActiveProducts products = new ActiveProducts(messageNode);
                    retObj = products;
                    break;
                case MessageTypes.GETAGENTPOLICY:
                    AgentPolicy policy = GetAgentPolicy(messageNode);
                    retObj = policy;
                    break;

                case MessageTypes.ERROR:
                    string error = GetErrorMessage(messageNode);
                    // Nothing is returned for an error, so it shows up only in the log.
                    _logger.Error("Error sending message to server: " + error);
                    break;

            }

            return retObj;
        }

        private MessageTypes GetTypeOfMessage(XmlNode messageNode)
        {
            MessageTypes type = MessageTypes.NOP;
            if (messageNode != null)
            {
                // A missing type attribute throws here. Parsing ignores case, so type="confirm"
                // gives CONFIRM, while an unknown name throws; ReadMessages catches both.
                string typeVal = messageNode.Attributes["type"].Value;
                type = (MessageTypes)Enum.Parse(typeof(MessageTypes), typeVal, true);
            }

            return type;
        }

        private string GetErrorMessage(XmlNode messageNode)
        {
            string error = "";
            if (messageNode != null)
            {
                error = messageNode.InnerText;
            }

            return error; 
        }

        /// <summary>
        /// For input like MESSAGE type="CONFIRM" holding TARGET process_id="42" and a PARAM, the
        /// result has id 42 and the XML "&lt;ULM&gt;&lt;MESSAGE
        /// type="CONFIRM"&gt;&lt;PARAM/&gt;&lt;/MESSAGE&gt;&lt;/ULM&gt;". Without a TARGET it
        /// returns null and the message is dropped.
        /// </summary>
        private ProcessMessage GetProcessMessage(XmlNode messageNode)
        {
            ProcessMessage processMessage = null;

            int processId = -1;
            // The path is relative to this message, so only its own TARGET is found.
            XmlNode targetNode = messageNode.SelectSingleNode("TARGET");
            
            if (targetNode != null)
            {
                // A missing or non-numeric process_id throws, and ReadMessages catches it.
                processId = Convert.ToInt32(targetNode.Attributes["process_id"].Value);
                // The TARGET is removed from the source document before copying, so the forwarded
                // XML carries no process id.
                messageNode.RemoveChild(targetNode); 
                // Loading a copy gives a standalone document, so the wrapper can be built without
                // touching the server's reply further.
                XmlDocument retVal = new XmlDocument();
                retVal.LoadXml(messageNode.OuterXml);

                XmlElement el = retVal.CreateElement("ULM");

                // ChildNodes[0] is the copied MESSAGE element. Appending it to the ULM element
                // moves it out of the document, which leaves the document free to take ULM as its
                // single root.
                XmlNode child = retVal.ChildNodes[0];
                el.AppendChild(child);

                retVal.AppendChild(el);

                processMessage = new ProcessMessage(processId, retVal.OuterXml);
            }

            return processMessage;
        }


        /// <summary>
        /// Absent parameters keep their defaults: a null software list, all three hide options
        /// false and the light-version flag true.
        /// </summary>
        private AgentPolicy GetAgentPolicy(XmlNode messageNode)
        { 
            AgentPolicy agentPolicy=null; 

            // The leading // searches from the document root, so this finds the first matching
            // PARAM anywhere in the reply, not only under this message.
            XmlNode unreportedSoftware = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='unreportedsoftwarelist']");
            List<string> unreportedSoftwareVal = null;
            if (unreportedSoftware != null)
            {
                // Splitting "a,b" gives ["a","b"]. Entries are not trimmed, so "a, b" keeps " b",
                // and empty text gives one empty string.
                unreportedSoftwareVal = new List<string>((unreportedSoftware.InnerText).Split(",".ToCharArray()));

            }
            
            XmlNode hideServerQueryOption = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='hideagentserverqueryoption']");
            Boolean hideServerQueryOptionVal = false;
            if (hideServerQueryOption != null)
            {
                // Convert.ToBoolean takes only "true" or "false" in any case; text such as "1"
                // throws, and ReadMessages catches it.
                hideServerQueryOptionVal =Convert.ToBoolean(hideServerQueryOption.InnerText);
            }

            XmlNode hideConfigOption = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='hideagentconfigoption']");
            Boolean hideConfigOptionVal=false;
            if (hideConfigOption != null)
            {
                hideConfigOptionVal =Convert.ToBoolean(hideConfigOption.InnerText);
            }
            
            XmlNode hideExitOption = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='hideagentexitoption']");
            Boolean hideExitOptionVal=false;
            if (hideExitOption != null)
            {
                hideExitOptionVal =Convert.ToBoolean(hideExitOption.InnerText);
            }
            
            XmlNode isLightVersion = messageNode.SelectSingleNode("//ULM/MESSAGE/PARAM[@type='islightversion']");
            Boolean isLightVersionVal = true;
            if (isLightVersion != null)
            {
                isLightVersionVal = Convert.ToBoolean(isLightVersion.InnerText);
            }

            agentPolicy = new AgentPolicy(isLightVersionVal, unreportedSoftwareVal, hideExitOptionVal, hideServerQueryOptionVal, hideConfigOptionVal);
           
            return agentPolicy;
        }
        /// <summary>
        /// Returns null when no Info nodes are found or any count fails to convert, so the whole
        /// license message is dropped. Missing text attributes become "" and missing counts become
        /// 0.
        /// </summary>
        private List<LicenseData> GetLicenseData(XmlNode messageNode)
        {
            List<LicenseData> lic = null;
            try
            {
                // The // path matches Info nodes across the whole document, not just under this
                // message.
                XmlNodeList xnList = messageNode.SelectNodes("//MESSAGE/PARAM/Info");
                if ((xnList != null) && (xnList.Count > 0))
                {
                    lic = new List<LicenseData>();
                    for (int i = 0; i < xnList.Count; i++)
                    {
                        XmlAttribute attribute = xnList[i].Attributes["vendor"];
                        string vendor = "";
                        if( attribute != null )
                        {
                            vendor = attribute.Value;
                        }
                        attribute = xnList[i].Attributes["server_name"];
                        string server = "";
                        if (attribute != null)
                        {
                            server = attribute.Value;
                        }

                        attribute = xnList[i].Attributes["name"];
                        string name = "";
                        if (attribute != null)
                        {
                            name = attribute.Value;
                        }

                        attribute = xnList[i].Attributes["total"];
                        int total = 0;
                        if (attribute != null)
                        {
                            total = Convert.ToInt32(attribute.Value);
                        }

                        attribute =  xnList[i].Attributes["used"];
                        int used = 0;
                        if (attribute != null)
                        {
                            used = Convert.ToInt32(attribute.Value);
                        }
                        // For Info vendor="V" name="N" total="10" used="3", this adds
                        // LicenseData("V", "", "N", 10, 3).
                        lic.Add(new LicenseData(vendor, server, name, total, used));
                    }
                }
            }
            catch (Exception e)
            {
                // A failure here is handled locally, so ReadMessages keeps processing the
                // remaining messages.
                _logger.Error("Could not analyze license server info message", e);
                lic = null;
            }

            return lic;
        }

       
       

    }

}
