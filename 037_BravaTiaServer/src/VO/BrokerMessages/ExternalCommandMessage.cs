/*
 * Reads the result of a command run on a broker. The header stage takes the sending port and
 * server. For older brokers it also builds the local server time from a numeric server_time plus
 * timeZone_offset hours. The details stage takes the output format, command line, command key and
 * read interval, works out the execution time, and reads the ULM/info text as Data. The offset is
 * kept in a field because the details stage reuses it, so the header must run first, and Analyze
 * gives that order.
 */
using System;
using System.Globalization;
using System.Xml;
using log4net;
using log4net.Config;
using BravaTia.Server.Enums;
using BravaTia.Shared;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class ExternalCommandMessage : BaseBrokerPortMessage
    {
        #region Fields
        static readonly ILog _logger =
            LogManager.GetLogger(typeof(ExternalCommandMessage));

        private string _commandLine;
        private string _data;
        /// <summary>
        /// Set by the header stage and read by the details stage; it stays zero when
        /// timeZone_offset is absent.
        /// </summary>
        private double _timeZoneOffset; //in hours
        private int _readInterval;
        #endregion

        #region Properties
        public string Format { get; set; }
        public string CommandLine
        {
            get
            {
                return _commandLine;
            }
            set
            {
                _commandLine = value;
            }
        }

        public string Data
        {
            get
            {
                return _data;
            }
            set
            {
                _data = value;
            }
        }

        public int ReadInterval
        {
            get
            {
                return _readInterval;
            }
            set
            {
                _readInterval = value;
            }
        }
        public BrokerCommands CommandKey { get; set; }
        public DateTime ExecutionLmTimeLocal { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            XmlNode details = message.SelectSingleNode("//ULM/details");
            if (details != null)
            {
                if (!IsBroker_3_1_0_0_andUp)
                {
                    // Stays MinValue when server_time is absent.
                    var serverUtcTime = DateTime.MinValue;
                    if (details.Attributes["server_time"] != null)
                    {
                        serverUtcTime = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(details.Attributes["server_time"].Value, CultureInfo.InvariantCulture.NumberFormat), true);
                    }
                    if (details.Attributes["timeZone_offset"] != null)
                    {
                        // Uses the invariant culture, so "2.5" reads as two and a half hours
                        // whatever the server locale.
                        _timeZoneOffset = Convert.ToDouble(details.Attributes["timeZone_offset"].Value, CultureInfo.InvariantCulture.NumberFormat);
                    }
                    // For example, a server_time that Num2Date turns into 10:00, with offset 3,
                    // gives 13:00, marked Unspecified.
                    LmServerMessageLocalTime = DateTime.SpecifyKind(serverUtcTime.AddHours(_timeZoneOffset),DateTimeKind.Unspecified);
                }

                if (details.Attributes["port"] != null)
                {
                    SendingPort = details.Attributes["port"].Value;
                }
                if (details.Attributes["server"] != null)
                {
                    SendingHost = details.Attributes["server"].Value;
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            XmlNode details = message.SelectSingleNode("//ULM/details");
            if (details != null)
            {
                if (details.Attributes["output_format"] != null)
                {
                    Format = details.Attributes["output_format"].Value;
                }
                if (details.Attributes["command_line"] != null)
                {
                    CommandLine = details.Attributes["command_line"].Value;
                }
                if (details.Attributes["command_key"] != null)
                {
                    // Enum.Parse is case-sensitive and throws ArgumentException for a name not in
                    // BrokerCommands.
                    CommandKey = (BrokerCommands)Enum.Parse(typeof(BrokerCommands), details.Attributes["command_key"].Value);
                }
                if (details.Attributes["read_interval"] != null)
                {
                    // Convert.ToInt32 uses the current culture and throws FormatException on
                    // non-numeric text.
                    ReadInterval = Convert.ToInt32(details.Attributes["read_interval"].Value);
                }
                if(!IsBroker_3_1_0_0_andUp)
                { 
                    DateTime executionUtc = DateTime.MinValue;
                    if (details.Attributes["execution_date_utc"] != null)
                    {
                        executionUtc = BravaTia.Shared.Public.Tools.Num2Date(Convert.ToDouble(details.Attributes["execution_date_utc"].Value, CultureInfo.InvariantCulture.NumberFormat), true);
                    }
                    else if (details.Attributes["execution_date_utc"] == null)
                    {
                        // Fallback uses the already-shifted local time, so the offset is taken
                        // off here before it is applied below.
                        executionUtc = LmServerMessageLocalTime.AddHours(-_timeZoneOffset);
                    }
                    // With the fallback the offset cancels out. A local time of 12:00 with offset
                    // 3 gives 09:00 and then 12:00 again, so ExecutionLmTimeLocal equals
                    // LmServerMessageLocalTime.
                    ExecutionLmTimeLocal = DateTime.SpecifyKind(executionUtc.AddHours(_timeZoneOffset), DateTimeKind.Unspecified);
                }
                else if (details.Attributes["execution_local_date"] != null)
                {
                    string dateString = details.Attributes["execution_local_date"].Value;
                    // Newer brokers send the execution time already local, in the shared formats.
                    // On failure the value is logged and ExecutionLmTimeLocal keeps its default.
                    if (DateTime.TryParseExact(dateString.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                    {
                        ExecutionLmTimeLocal = result;
                    }
                    else
                    {
                        _logger.Error("could not parse execution_local_date in ExternalCommand: " + dateString);
                    }

                }
                else if (details.Attributes["execution_local_date"] == null)
                {
                    // Without an execution date, the message time from the base stage is used.
                    ExecutionLmTimeLocal = LmServerMessageLocalTime;
                }
            }

            // Data stays null when there is no info element.
            XmlNode infoNode = message.SelectSingleNode("//ULM/info");
            if (infoNode != null)
            {
                string str = infoNode.InnerText;
                // Only Generic output is passed through Text2XML and trimmed; other formats keep
                // the raw text.
                if (Format == "Generic")
                {
                    str = BravaTia.Shared.Tools.Text2XML(str).Trim();
                }
                Data = str;
            }
        }
    }
}
