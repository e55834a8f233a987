/*
 * Reads a broker's report on license files. The header stage takes the port and server from
 * ULM/details. For older brokers it sets _serverUTCtime from server_time and the local time from
 * that plus timeZone_offset hours. The details stage reads the read interval, the logs-only flag,
 * and one LicenseFile per license_file child of ULM/license_file_list. Storing _serverUTCtime lets
 * FixUtcMessageTime later redo the local time from a real time zone.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using BravaTia.Server.VO.BrokerMessages;
using BravaTia.Shared.Public;

namespace BravaTia.Server.VO.BrokerMessages
{
    class LicenseFilesUpdateMessage : LicenseFileMessageBase
    {
        #region Properties

        public int ReadInterval { get; set; }
        public List<LicenseFile> LicenseFiles { get; set; }
        public bool IsLogsOnly { get; set; }
        #endregion


        protected override void AnalyzeMessageHeader(XmlDocument message)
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
                    // Defaults to zero hours, so a missing offset leaves the local time equal to
                    // the UTC value.
                    double timeZoneOffset = 0;
                    if (details.Attributes["timeZone_offset"] != null)
                    {
                        timeZoneOffset = Convert.ToDouble(details.Attributes["timeZone_offset"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                    }
                    if (details.Attributes["server_time"] != null)
                    {
                        // Parsed with the invariant culture, like the offset; e.g. 1601909949.5
                        // plus offset 2 gives the UTC instant shifted two hours.
                        double unixTimeStamp = Convert.ToDouble(details.Attributes["server_time"].Value, System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
                        _serverUTCtime = BravaTia.Shared.Public.Tools.Num2Date(unixTimeStamp, true);
                        // Kind is Unspecified because the sum is the server's local clock reading,
                        // not a UTC instant.
                        LmServerMessageLocalTime = DateTime.SpecifyKind(_serverUTCtime.AddHours(timeZoneOffset), DateTimeKind.Unspecified);
                    }
                }
            }
        }

        protected override void AnalyzeMessageDetails(XmlDocument message)
        {
            XmlNode details = message.SelectSingleNode("//ULM/details");
            if (details != null)
            {
                if (details.Attributes["read_interval"] != null)
                {
                    // Convert.ToInt32 throws FormatException on a non-numeric value.
                    ReadInterval = Convert.ToInt32(details.Attributes["read_interval"].Value);
                }
                if (details.Attributes["logs_only"] != null)
                {
                    // True only for "1" after trimming; "true" or "yes" give false.
                    IsLogsOnly = details.Attributes["logs_only"].Value.Trim() == "1";
                }
            }

            XmlNode licenseFileListNode = message.SelectSingleNode("//ULM/license_file_list");
            if (licenseFileListNode != null)
            {
                // LicenseFiles stays null without a list element, and an empty list element gives
                // an empty list.
                LicenseFiles = new List<LicenseFile>();
                // The XPath is relative, so it matches only direct license_file children, in
                // document order.
                foreach (XmlNode n in licenseFileListNode.SelectNodes("license_file"))
                {
                    // Missing attributes leave the LicenseFile's own defaults.
                    LicenseFile licenseFile = new LicenseFile();
                    if (n.Attributes["license_file_path"] != null)
                    {
                        licenseFile.Path = n.Attributes["license_file_path"].Value;
                    }
                    if (n.Attributes["crc"] != null)
                    {
                        licenseFile.Crc = n.Attributes["crc"].Value;
                    }
                    if (n.Attributes["crc_status"] != null)
                    {
                        licenseFile.CrcStatus = n.Attributes["crc_status"].Value;
                    }
                    XmlNode dataNode = n.SelectSingleNode("info");
                    if (dataNode != null)
                    {
                        // Raw inner text of the info child, without the line splitting done by
                        // ReadData.
                        licenseFile.Data = dataNode.InnerText;
                    }
                    LicenseFiles.Add(licenseFile);
                }
            }
        }
    }
}
