/*
 * Parses one XML message text and classifies it by the type attribute of its single MESSAGE
 * element, then extracts typed parameters from its PARAM children on request. The constructor does
 * all parsing. Each getter checks the stored type first and returns -1 or null for other types, so
 * a failed parse, which leaves the type UNKNOWN, never reaches the dropped document.
 */
using QuadeVex.BravaTia.Extension.BravaTia_EventArgs;
using QuadeVex.BravaTia.Shared;
using QuadeVex.BravaTia.Shared.Enums;
using System;
using System.Xml;

namespace QuadeVex.BravaTia.Extension
{
    public class XmlAnalyzer
    {
        private XmlDocument _xmlDoc;
        private MessageTypes _typeOfMessage;

        /// <summary>
        /// Any exception is swallowed: malformed XML, a missing type attribute, or a type string
        /// not in MessageTypes. The document is dropped and the type stays UNKNOWN, because the
        /// assignment never happens.
        /// </summary>
        public XmlAnalyzer(String message)
        {
            _typeOfMessage = MessageTypes.UNKNOWN;
            _xmlDoc = new XmlDocument();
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

        /// <summary>
        /// Requires exactly one MESSAGE element anywhere in the document; zero or several give
        /// UNKNOWN. Matching ignores letter case, so type="shutdown" parses as SHUTDOWN.
        /// </summary>
        private MessageTypes GetTypeOfMessage()
        {
            MessageTypes type = MessageTypes.UNKNOWN;
            if (_xmlDoc != null)
            {
                XmlNodeList lstMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                if (lstMessages.Count == 1)
                {
                    String typeValue = lstMessages[0].Attributes["type"].Value;
                    type = (MessageTypes)Enum.Parse(typeof(MessageTypes), typeValue, true);
                }
            }
            return type;
        }

        public int GetCycleTime()
        {
            int cycleTime = -1;
            if (_typeOfMessage == MessageTypes.GET_CONFIGURATION)
            {
                XmlNodeList lstMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                // The path starts with //, so it is evaluated from the document root whatever node
                // it is called on. The param must occur exactly once, and non-numeric text makes
                // Convert.ToInt32 throw to the caller.
                XmlNodeList lstParam = lstMessages[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='cycletime']");
                if (lstParam != null && lstParam.Count == 1)
                {
                    cycleTime = Convert.ToInt32(lstParam[0].InnerText);
                }
            }
            return cycleTime;
        }

        public int GetCpuRate()
        {
            int cpuRate = -1;
            if (_typeOfMessage == MessageTypes.GET_CONFIGURATION)
            {
                XmlNodeList lstMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                // Same lookup rules as GetCycleTime: -1 unless exactly one cpurate param exists.
                XmlNodeList lstParam = lstMessages[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='cpurate']");
                if (lstParam != null && lstParam.Count == 1)
                {
                    cpuRate = Convert.ToInt32(lstParam[0].InnerText);
                }
            }
            return cpuRate;
        }

        public int GetIORate()
        {
            int ioRate = -1;
            if (_typeOfMessage == MessageTypes.GET_CONFIGURATION)
            {
                XmlNodeList lstMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                // Same lookup rules as GetCycleTime: -1 unless exactly one iorate param exists.
                XmlNodeList lstParam = lstMessages[0].SelectNodes("//ULM/MESSAGE/PARAM[@type='iorate']");
                if (lstParam != null && lstParam.Count == 1)
                {
                    ioRate = Convert.ToInt32(lstParam[0].InnerText);
                }
            }
            return ioRate;
        }

        /// <summary>
        /// Returns null for non-SHUTDOWN messages. Missing params default to false and an empty
        /// location, and SelectSingleNode takes the first match. Convert.ToBoolean accepts only
        /// true or false, in any letter case, and throws otherwise.
        /// </summary>
        public ShutdownEventArgs GetShutdownEventArgs()
        {
            ShutdownEventArgs args = null;
            if (_typeOfMessage == MessageTypes.SHUTDOWN)
            {
                XmlNodeList lstMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                XmlNode node = lstMessages[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='overrideexistingproject']");
                bool overrideExistingProject = false;
                String temporaryProjectsLocation = "";
                if (node != null)
                {
                    overrideExistingProject = Convert.ToBoolean(node.InnerText);
                }

                node = lstMessages[0].SelectSingleNode("//ULM/MESSAGE/PARAM[@type='tempprojectslocation']");
                if (node != null)
                {
                    temporaryProjectsLocation = node.InnerText;
                    temporaryProjectsLocation = Tools.TranslatePath(temporaryProjectsLocation);
                }

                args = new ShutdownEventArgs(overrideExistingProject, temporaryProjectsLocation);                
            }
            return args;
        }
    }
}
