/*
 * Parses one license output node. Its header child gives the format, command line, command key,
 * read interval and local execution date, and its data child gives the output text. Unlike
 * ExternalCommandMessage, it stands alone and takes the date formats from its caller. It also has
 * no fallback time, so a missing or unreadable execution_local_date leaves ExecutionLmTimeLocal at
 * default(DateTime).
 */
using BravaTia.Server.Enums;
using BravaTia.Server.Utils;
using BravaTia.Shared;
using BravaTia.Shared.Public;
using System;
using System.Globalization;
using System.Xml;
using BravaTia.Server.VO.BrokerMessages;
using log4net;
using log4net.Config;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class LicenseOutputPart
    {
        #region Fields
        private string _commandLine;
        private string _data;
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

        public void Analyze(XmlNode licenseOutputNode, string[] formats)
        {
            // A null node leaves every property at its default.
            if (licenseOutputNode == null) return;
            XmlNode headerNode = licenseOutputNode.SelectSingleNode("header");
            if (headerNode != null)
            {
                if (headerNode.Attributes["output_format"] != null)
                {
                    Format = headerNode.Attributes["output_format"].Value;
                }
                if (headerNode.Attributes["command_line"] != null)
                {
                    CommandLine = headerNode.Attributes["command_line"].Value;
                }
                if (headerNode.Attributes["command_key"] != null)
                {
                    // Case-sensitive; an unknown name throws ArgumentException and stops the
                    // parse.
                    CommandKey = (BrokerCommands)Enum.Parse(typeof(BrokerCommands), headerNode.Attributes["command_key"].Value);
                }
                if (headerNode.Attributes["read_interval"] != null)
                {
                    // Current-culture conversion that throws FormatException on non-numeric text.
                    ReadInterval = Convert.ToInt32(headerNode.Attributes["read_interval"].Value);
                }
                if (headerNode.Attributes["execution_local_date"] != null)
                {
                    string dateString = headerNode.Attributes["execution_local_date"].Value;
                    // Parsed against the caller's formats with the invariant culture; only the
                    // whitespace removed by Trim is tolerated.
                    if (DateTime.TryParseExact(dateString.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                    {
                        ExecutionLmTimeLocal = result;
                    }
                    else
                    {
                        // The failure is only logged, and the date keeps its previous value.
                        _logger.Error("could not parse execution_local_date in ExternalCommand: " + dateString);
                    }

                }
            }

            XmlNode dataNode = licenseOutputNode.SelectSingleNode("data");
            // Data stays null without a data child.
            if (dataNode != null)
            {
                string str = dataNode.InnerText;
                // Generic output is passed through Text2XML and trimmed; other formats keep the
                // raw inner text.
                if (Format == "Generic")
                {
                    str = BravaTia.Shared.Tools.Text2XML(str).Trim();
                }
                Data = str;
            }
        }

        #region log4net

        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        static readonly ILog _logger = LogManager.GetLogger(typeof(LicenseOutputPart));
        #endregion
    }
}
