/*
 * Reads an option file report. The header stage takes the port and server from ULM/details. For
 * older brokers it sets _serverUTCtime from server_time and the local time from that plus
 * timeZone_offset hours. The details stage takes the vendor, read interval, file path, description
 * and CRC fields, and splits ULM/info into lines with ReadData. A null message or a missing
 * details element leaves the related properties unchanged.
 */
using System;
using System.Xml;
using log4net;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class OptionFileReaderMessage : BaseBrokerPortMessage
    {
        #region log4net

        static readonly ILog _logger =
           LogManager.GetLogger(typeof(OptionFileReaderMessage));
        #endregion

        #region Properties
        public string Vendor { get; set; }
        public string[] Data { get; set; }
        public int ReadInterval { get; set; }
        public string OptionFilePath { get; set; }
        public string OptionFileDescription { get; set; }
        public string CrcStatus { get; set; }
        public string Crc { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/details");
                if (details != null)
                {
                    if (details.Attributes["port"] != null)
                    {
                        SendingPort = details.Attributes["port"].Value;
                    }
                    if (details.Attributes["server"] != null)
                    {
                        SendingHost = details.Attributes["server"].Value;
                    }
                    if (!IsBroker_3_1_0_0_andUp)
                    {
                        // Zero hours when timeZone_offset is absent, so the local time then equals
                        // the UTC value.
                        double timeZoneOffset = 0;
                        if (details.Attributes["timeZone_offset"] != null)
                        {
                            timeZoneOffset = Convert.ToDouble(details.Attributes["timeZone_offset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        }
                        if (details.Attributes["server_time"] != null)
                        {
                            // Uses the invariant culture, so a fractional value such as 12.5 reads
                            // the same under any locale.
                            double unixTimeStamp = Convert.ToDouble(details.Attributes["server_time"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                            _serverUTCtime = BravaTia.Shared.Public.Tools.Num2Date(unixTimeStamp, true);
                            // For example, a Num2Date result of 10:00 with offset -5 gives 05:00
                            // with Unspecified kind. FixUtcMessageTime can later redo this from
                            // _serverUTCtime.
                            LmServerMessageLocalTime = DateTime.SpecifyKind(_serverUTCtime.AddHours(timeZoneOffset), DateTimeKind.Unspecified);
                        }
                    }
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            if (message != null)
            {
                XmlNode details = message.SelectSingleNode("//ULM/details");
                if (details != null)
                {
                    if (details.Attributes["vendor"] != null)
                    {
                        Vendor = details.Attributes["vendor"].Value;
                    }
                    if (details.Attributes["read_interval"] != null)
                    {
                        // Current-culture conversion that throws FormatException on non-numeric
                        // text.
                        ReadInterval = Convert.ToInt32(details.Attributes["read_interval"].Value);
                    }
                    if (details.Attributes["option_file_path"] != null)
                    {
                        OptionFilePath = details.Attributes["option_file_path"].Value;
                    }
                    if (details.Attributes["option_file_description"] != null)
                    {
                        OptionFileDescription = details.Attributes["option_file_description"].Value;
                    }
                    if (details.Attributes["crc_status"] != null)
                    {
                        // CrcStatus, unlike Crc, stays null when absent.
                        CrcStatus = details.Attributes["crc_status"].Value;
                    }
                    // Reset to "-1" on every call, so a missing crc attribute reads as "-1" rather
                    // than null or a stale value.
                    Crc = "-1";
                    if (details.Attributes["crc"] != null)
                    {
                        Crc = details.Attributes["crc"].Value;
                    }
                }

                // Read even when details is missing. Data is never null and holds at least one
                // empty string.
                Data = ReadData(message.SelectSingleNode("//ULM/info"));
            }
        }
    }
}
