/*
 * Reads a port status report from ULM/server_info. The header stage takes the port and server and,
 * for older brokers, the time from server_time plus timeZone_offset hours. The details stage takes
 * the keep-alive interval, the vendor status text and the comma-separated host synonyms, and
 * splits ULM/info into lines with ReadData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    public class PortStatusMessage : BaseBrokerPortMessage
    {
        #region Properties
        public int KeepAliveInterval { get; set; }
        public string VendorsStatusMessage { get; set; }
        public string[] Data { get; set; }
        public List<string> HostSynonyms { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
        {
            XmlNode statusInfoNode = message.SelectSingleNode("//ULM/server_info");
            if (statusInfoNode != null)
            {
                if (statusInfoNode.Attributes["port"] != null)
                {
                    SendingPort = statusInfoNode.Attributes["port"].Value;
                }
                if (statusInfoNode.Attributes["server"] != null)
                {
                    SendingHost = statusInfoNode.Attributes["server"].Value;
                }
                if (!IsBroker_3_1_0_0_andUp)
                {
                    double timeZoneOffset = 0;
                    if (statusInfoNode.Attributes["timeZone_offset"] != null)
                    {
                        timeZoneOffset = Convert.ToDouble(statusInfoNode.Attributes["timeZone_offset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    if (statusInfoNode.Attributes["server_time"] != null)
                    {
                        // Uses the invariant culture, so the decimal point is read the same under
                        // every server locale.
                        double unixTimeStamp = Convert.ToDouble(statusInfoNode.Attributes["server_time"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        _serverUTCtime = BravaTia.Shared.Public.Tools.Num2Date(unixTimeStamp, true);
                        // For example, a Num2Date result of 10:00 with offset 2 gives 12:00
                        // Unspecified, while _serverUTCtime keeps 10:00 for FixUtcMessageTime.
                        LmServerMessageLocalTime = DateTime.SpecifyKind(_serverUTCtime.AddHours(timeZoneOffset), DateTimeKind.Unspecified);
                    }
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            XmlNode statusInfoNode = message.SelectSingleNode("//ULM/server_info");
            if (statusInfoNode != null)
            {
                if (statusInfoNode.Attributes["interval"] != null)
                {
                    // int.Parse throws on non-numeric text, and an absent attribute leaves zero.
                    KeepAliveInterval = int.Parse(statusInfoNode.Attributes["interval"].Value);
                }
                if (statusInfoNode.Attributes["vendors_status_msg"] != null)
                {
                    VendorsStatusMessage = statusInfoNode.Attributes["vendors_status_msg"].Value;
                }
                if (statusInfoNode.Attributes["host_synonyms"] != null)
                {
                    string hosts = statusInfoNode.Attributes["host_synonyms"].Value;
                    // Each entry is trimmed and empty ones are kept, so "a, b,,c" gives "a", "b",
                    // "", "c". HostSynonyms stays null without the attribute.
                    HostSynonyms = hosts.Split(',').Select(x => x.Trim()).ToList();
                }
            }

            // Read even when server_info is missing, and never null.
            Data = ReadData(message.SelectSingleNode("//ULM/info"));
        }
    }
}
