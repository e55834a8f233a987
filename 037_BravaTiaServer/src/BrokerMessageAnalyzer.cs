/*
 * Parses a broker XML message once, in the constructor, and classifies it by the type attribute of
 * its single MESSAGE element. The result is exposed through TypeOfMessage. Analyze and
 * AnalyzeHeader then ask BrokerMessageFactory for a message object of that type and let it read
 * the stored document. Analyze also corrects message times for jobs from older brokers.
 */
using log4net;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Enums;
using System;
using System.Xml;

namespace BravaTia.Server
{
    public class BrokerMessageAnalyzer
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BrokerMessageAnalyzer));
        private XmlDocument _xmlDoc;
        /// <summary>
        /// NONE when the XML cannot be parsed. BAD_TYPE when it parses but no usable type is found.
        /// </summary>
        private MessageTypes _typeOfMessage;

        public BrokerMessageAnalyzer(string message)
        {
            _typeOfMessage = MessageTypes.NONE;
            _xmlDoc = new XmlDocument();
            // A null resolver keeps LoadXml from fetching external resources, such as DTDs, that
            // the message refers to.
            _xmlDoc.XmlResolver = null;
            try
            {
                _xmlDoc.LoadXml(message);
                _typeOfMessage = AnalyzeTypeOfMessage();
            }
            catch (XmlException ex)
            {
                _logger.Error("Error reading xml message. message= [" + message + "] ", ex);
                _xmlDoc = null;
            }
        }

        public MessageTypes TypeOfMessage
        {
            get { return _typeOfMessage; }
        }

        private MessageTypes AnalyzeTypeOfMessage()
        {
            MessageTypes result = MessageTypes.BAD_TYPE;
            if (_xmlDoc != null)
            {
                // GetElementsByTagName searches the whole document, and both zero and several
                // MESSAGE elements leave the result at BAD_TYPE.
                var brokerMessages = _xmlDoc.GetElementsByTagName("MESSAGE");
                //Each AgentMessage should contain one element with message
                if (brokerMessages.Count == 1)
                {
                    try
                    {
                        // A missing type attribute yields null. Enum.Parse then throws
                        // ArgumentNullException, which derives from ArgumentException, so it is
                        // caught below and BAD_TYPE is kept. Matching ignores case, so "job"
                        // parses as JOB.
                        var typeValue = brokerMessages[0].Attributes["type"]?.Value;
                        result = (MessageTypes)Enum.Parse(typeof(MessageTypes), typeValue, true);

                    }
                    catch (ArgumentException ex)
                    {
                        _logger.Error("Problem analyzing message type", ex);
                    }
                }
            }
            return result;
        }

        public BaseBrokerMessage Analyze(TimeZoneInfo timeZone)
        {
            var brokerMessage = BrokerMessageFactory.CreateBrokerMessage(_typeOfMessage);
            brokerMessage.Analyze(_xmlDoc);
            if (!brokerMessage.IsBroker_3_1_0_0_andUp && timeZone != null)
            {
                if (TypeOfMessage == MessageTypes.JOB || TypeOfMessage == MessageTypes.SOFTWARE_LEVEL_JOB)
                {
                    brokerMessage.FixUtcMessageTime(timeZone);
                }
            }
            return brokerMessage;
        }

        internal BaseBrokerMessage AnalyzeHeader()
        {
            var brokerMessage = BrokerMessageFactory.CreateBrokerMessage(_typeOfMessage);
            brokerMessage.AnalyzeHeader(_xmlDoc);          
            return brokerMessage;
        }
    }
}
