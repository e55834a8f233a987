/*
 * Reads broker XML messages in two stages. Analyze first reads the shared ULM/MESSAGE attributes
 * into the common sender, id and time properties. It then lets each subclass read its own header
 * and detail nodes. The base stage must come before the subclass header, because it sets
 * IsBroker_3_1_0_0_andUp, which subclasses check to decide whether the local time comes from
 * MESSAGE or from their own server_time and offset attributes. ReadData and FixUtcMessageTime are
 * shared helpers, and the second relies on _serverUTCtime, which only some subclasses fill.
 */
using System;
using System.Xml;
using log4net;
using BravaTia.Server.Enums;

namespace BravaTia.Server.VO.BrokerMessages
{
    public abstract class BaseBrokerMessage
    {
        /// <summary>
        /// Logger made from the runtime type, so entries carry the concrete subclass name.
        /// </summary>
        protected ILog bce;

        protected static string[] formats = { "yyyy-MM-dd_HH:mm:ss" };    //used in broker configuration
        /// <summary>
        /// Set true by FillBaseBrokerProperties when MESSAGE carries server_local_time. It stays
        /// false otherwise, and the subclasses then compute the time themselves.
        /// </summary>
        public bool IsBroker_3_1_0_0_andUp;
        protected DateTime _serverUTCtime;

        #region Properties
        public bool Offline { get; set; }
        public string SendingHost { get; set; }
        public string SendingPort { get; set; }
        public string SendingCustomer { get; set; }
        public long MsgId { get; set; }
        public DateTime LmServerMessageLocalTime { get; set; }
        #endregion

        protected abstract void AnalyzeMessageDetails(XmlDocument message);

        protected abstract void AnalyzeMessageHeader(XmlDocument message);


        protected BaseBrokerMessage()
        {
            bce = LogManager.GetLogger(this.GetType());
        }

        public void AnalyzeHeader(XmlDocument message)
        {
            FillBaseBrokerProperties(message);
            AnalyzeMessageHeader(message);
        }

        public void Analyze(XmlDocument message)
        {
            AnalyzeHeader(message);
            AnalyzeMessageDetails(message);
        }

        private void FillBaseBrokerProperties(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/MESSAGE");
                if (details != null)
                {
                    //<ULM>
                    //  <MESSAGE msg_id="48" server_local_time="2019-05-30_15:55:33" offline="false">
                    if (details.Attributes["offline"] != null)
                    {
                        // Case-insensitive: "True" or "TRUE" give true, and anything else gives
                        // false.
                        Offline = (details.Attributes["offline"].Value.ToLower() == "true") ? true : false;
                    }
                    if (details.Attributes["msg_id"] != null)
                    {
                        // long.Parse throws FormatException on a non-numeric msg_id, which stops
                        // the whole analysis.
                        MsgId = long.Parse(details.Attributes["msg_id"].Value);
                    }

                    if (details.Attributes["customerid"] != null)
                    {
                        SendingCustomer = details.Attributes["customerid"].Value.ToLower();
                    }
                    else
                    {
                        SendingCustomer = "none";
                    }
                    if (details.Attributes["server_local_time"] != null)
                    {
                        // The flag is set even when the time below fails to parse.
                        IsBroker_3_1_0_0_andUp = true;
                        string serverDateString = details.Attributes["server_local_time"].Value;
                        if (DateTime.TryParseExact(serverDateString.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var result))
                        {
                            // Kind is Unspecified because the value is the server's own local
                            // clock reading, not a UTC instant or a time local to this process.
                            LmServerMessageLocalTime = DateTime.SpecifyKind(result , DateTimeKind.Unspecified);
                        }
                        else
                        {
                            bce.Error(string.Format("could not parse local server time: {0}. setting LmServerLocalTime to MinValue", serverDateString));
                            LmServerMessageLocalTime = DateTime.MinValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the node's text split into lines on CRLF or LF, keeping empty lines. A missing
        /// node or empty text gives a single empty string, never null. For example, "a\r\nb\n"
        /// gives "a", "b", "".
        /// </summary>
        protected string[] ReadData(XmlNode dataNode)
        {

            string dataStr = "";
            string[] data = { "" };
            if (dataNode != null) //<ULM><DATA>
            {
                dataStr = dataNode.InnerText;
            }
            if (dataStr.Length > 0)
            {
                data = dataStr.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            }
            return data;
        }


        /// <summary>
        /// Overwrites LmServerMessageLocalTime with _serverUTCtime converted to tz. For example,
        /// 10:00 UTC with a UTC+2 zone gives 12:00. The result is only meaningful after a subclass
        /// has set _serverUTCtime.
        /// </summary>
        public virtual void FixUtcMessageTime(TimeZoneInfo tz)
        {
            _serverUTCtime = DateTime.SpecifyKind(_serverUTCtime, DateTimeKind.Utc);
            LmServerMessageLocalTime = TimeZoneInfo.ConvertTimeFromUtc(_serverUTCtime, tz);

        }
    }
}
