/*
 * Parses one XML message string and extracts objects from it according to the message type. The
 * constructor loads the text and reads the type attribute of the single MESSAGE element. The
 * getters then check that type and return an Agent, an AgentProcess or the sender's host name, or
 * null or an empty string for other types. A message that fails to load or to yield a type is left
 * as unknown, so the getters return their empty results for it.
 */
using System;
using System.Xml;
using QuadeVex.ULM.Server.VO;
using QuadeVex.ULM.Shared.Enums;

namespace QuadeVex.ULM.Server
{
    public class XmlAnalyzer
    {
        private XmlDocument _xmlDoc;
        private MessageTypes _typeOfMessage;
        
        /// <summary>
        /// Any failure, whether malformed XML, a missing type attribute or a type name not in
        /// MessageTypes, leaves the type unknown and drops the document.
        /// </summary>
        public XmlAnalyzer(String message)
        {
            _typeOfMessage = MessageTypes.unknown;
            _xmlDoc = new XmlDocument();
            _xmlDoc.XmlResolver = null;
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

        public MessageTypes TypeOfMessage
        {
            get { return _typeOfMessage; }
        }

        private MessageTypes GetTypeOfMessage()
        {
            MessageTypes tempTypeOfMessage = MessageTypes.unknown; 
            
            if (_xmlDoc != null)
            {
                XmlNodeList messageNodes = _xmlDoc.GetElementsByTagName("MESSAGE");
                // A message must contain exactly one MESSAGE element; zero or several leave the
                // type unknown. The type attribute is matched to MessageTypes ignoring case, so
                // "Process_Init" and "process_init" are the same.
                if (messageNodes.Count == 1)
                {
                    String attribVal = messageNodes[0].Attributes["type"].Value;
                    
                    tempTypeOfMessage = (MessageTypes)Enum.Parse(typeof(MessageTypes), attribVal, true);
                }
            }
            return tempTypeOfMessage;
        }

        public Agent GetAgent()
        {
            Agent _agent = null;
            if (_typeOfMessage == MessageTypes.update_int_hw_configurations)
            {

                XmlNodeList senderDetails = _xmlDoc.GetElementsByTagName("SENDER");
                if (senderDetails != null && senderDetails.Count == 1)
                {
                    String hostname = senderDetails[0].Attributes["hostname"].Value;
                    String ip = senderDetails[0].Attributes["hostip"].Value;

                    XmlNodeList messageDetails = _xmlDoc.GetElementsByTagName("MESSAGE");
                    // Paths beginning with // are evaluated from the document root, not from the
                    // MESSAGE node, so they find PARAM children of any MESSAGE under a ULM
                    // element.
                    XmlNode param = messageDetails[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='listenport']");
                    XmlNode useridletime = messageDetails[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='useridletime']");
                    String port = "";
                    if (param != null)
                    {
                        port = param.InnerText;
                    }

                    // A missing or non-numeric listenport makes Convert.ToInt32 throw, and the
                    // exception reaches the caller; the SENDER element must also carry hostname
                    // and hostip.
                    _agent = new Agent(hostname, ip, Convert.ToInt32(port));

                    if (useridletime != null)
                    {
                        _agent.UserIdleTime  = Convert.ToDouble(useridletime.InnerText);
                    }
                }
            }
            return _agent;
        }

        public AgentProcess GetProcess()
        {
            AgentProcess _agentProcess = null;
            // process_init, recent_cycle_info and PROCESS_DEATH messages carry a process description;
            // other types return null.
            if (_typeOfMessage == MessageTypes.process_init ||
                _typeOfMessage == MessageTypes.recent_cycle_info ||
                _typeOfMessage == MessageTypes.PROCESS_DEATH)
            {
                XmlNodeList senderDetails = _xmlDoc.GetElementsByTagName("SENDER");
                if (senderDetails != null && senderDetails.Count == 1)
                {
                    // SENDER must carry a numeric process_id and a process_name; product PARAMs
                    // are added in document order and idletime is optional.
                    int id = Convert.ToInt32(senderDetails[0].Attributes["process_id"].Value);
                    string name = senderDetails[0].Attributes["process_name"].Value;

                    _agentProcess = new AgentProcess(name, id);

                    XmlNodeList messageDetails = _xmlDoc.GetElementsByTagName("MESSAGE");
                    XmlNodeList products = messageDetails[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='product']");
                    if (products != null)
                    {
                        for (Int32 i = 0; i < products.Count; i++)
                        {
                            _agentProcess.Products.Add(products[i].InnerText);
                        }
                    }
                    XmlNode idleTime = messageDetails[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='idletime']");
                    if (idleTime != null)
                    {
                        _agentProcess.IdleTime = Convert.ToDouble(idleTime.InnerText);
                    }
                    
                }
            }
            return _agentProcess;
        }


        /// <summary>
        /// Returns the hostname attribute of the single SENDER element for process messages, or an
        /// empty string for other types or when SENDER is missing or repeated.
        /// </summary>
        public string GetSenderHostName()
        {
            string retStr = "";
            if (_typeOfMessage == MessageTypes.process_init ||
                _typeOfMessage == MessageTypes.recent_cycle_info ||
                _typeOfMessage == MessageTypes.PROCESS_DEATH)
            {
                XmlNodeList senderDetails = _xmlDoc.GetElementsByTagName("SENDER");
                if (senderDetails != null && senderDetails.Count == 1)
                {
                    retStr = senderDetails[0].Attributes["hostname"].Value;
                }
            }
            return retStr;
        }
    }
}
