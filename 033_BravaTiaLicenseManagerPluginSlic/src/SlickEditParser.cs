/*
 * Extracts license and checkout records from selicutil text output that embeds a Status XML
 * element. Parse reads the whole stream, cuts out the span from the first "<Status" to the last
 * "</Status>", and loads it with LINQ to XML. Status, Licenses and Checkouts then hold the
 * results. Each License and Checkout is built from its descendant Property elements by matching
 * the name attribute and taking the value attribute. The constructor starts the lists empty, so
 * callers see empty collections when the markers are missing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.SlickEdit
{
    public class SlickEditParser
    {
        public SlickEditParser()
        {
            Licenses = new List<License>();
            Checkouts = new List<Checkout>();
            Status = new StatusAttributes();
        }

        public StatusAttributes Status { get; private set; }
        public List<License> Licenses { get; private set; }
        public List<Checkout> Checkouts { get; private set; }

        public void Parse(StreamReader stream)
        {
            // The stream is read to its end, so it is consumed for any later reader.
            string output = stream.ReadToEnd();
            int startOfXml = output.IndexOf("<Status");
            int endOfXml = output.LastIndexOf("</Status>");
            // Without both markers the method returns with Status, Licenses and Checkouts
            // unchanged, which the analyzer treats as no features.
            if (startOfXml == -1 || endOfXml == -1)
            {
                PluginLogger.Instance().Error("Could not find expected XML");
                return;
            }

            // Example: for log<Status a="1"></Status>tail, the start is 3 and the end moves from
            // 17 to 26, so the substring is the Status element alone.
            endOfXml += "</Status>".Length;

            // Trimming is skipped when the markers already span the whole text.
            if (startOfXml != 0 || endOfXml != output.Length)
            {
                output = output.Substring(startOfXml, endOfXml - startOfXml);
            }

            // XDocument.Parse throws on malformed XML, and the exception leaves Parse.
            XDocument sideSampleXml = XDocument.Parse(output);
            // servertime is required: Attribute returns null when it is absent, and .Value then
            // throws. uptime uses ?. and stays null when absent, which the analyzer reads as DOWN.
            Status.ServerTime = sideSampleXml.Root.Attribute("servertime").Value;
            Status.Uptime = sideSampleXml.Root.Attribute("uptime")?.Value;
            var xLicenses = sideSampleXml.Root.Descendants("License");
            // Each field takes the first Property with that name. A missing Property element makes
            // the .Attribute call throw, and a missing or non-numeric LicenseCount makes int.Parse
            // throw. The string fields turn a missing value attribute into null.
            Licenses = xLicenses
                .Select(xlicense => new {xlicense, properties = xlicense.Descendants("Property")})
                .Select(c => new License
                {
                    licenseCount = int.Parse((string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "LicenseCount").Attribute("value")),
                    IssueDate = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "IssueDate").Attribute("value"),
                    ProductID = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "ProductID").Attribute("value"),
                    Vendor = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "Vendor").Attribute("value"),
                    Version = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "Version").Attribute("value")
                }).ToList();

            // Checkouts follow the same pattern, except that Expires keeps the whole Property
            // element, or null when there is none, so BorrowExpires can tell absent from present.
            var xCheckouts = sideSampleXml.Root.Descendants("Checkout");
            Checkouts = xCheckouts
                .Select(xcheckout => new {xcheckout, properties = xcheckout.Descendants("Property")})
                .Select(c => new Checkout
                {
                    Host = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "Host").Attribute("value"),
                    ProductID = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "ProductID").Attribute("value"),
                    Start = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "Start").Attribute("value"),
                    User = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "User").Attribute("value"),
                    Vendor = (string) c.properties.FirstOrDefault(p => (string) p.Attribute("name") == "Vendor").Attribute("value"),
                    Expires = c.properties.FirstOrDefault(p => (string)p.Attribute("name") == "Expires")
                }).ToList();
        }

        /// <summary>
        /// Root attributes of the Status element, kept as raw strings for the analyzer's date
        /// parser and uptime check.
        /// </summary>
        public class StatusAttributes
        {
            public string ServerTime { get; set; }
            public string Uptime { get; set; }
        }

        /// <summary>
        /// One License element's properties: licenseCount is parsed to an integer, and the rest
        /// stay raw attribute strings.
        /// </summary>
        public class License
        {
            public int licenseCount { get; set; }
            public string IssueDate { get; set; }
            public string ProductID { get; set; }
            public string Vendor { get; set; }
            public string Version { get; set; }
        }

        public class Checkout
        {
            public string Host { get; set; }
            public string ProductID { get; set; }
            public string Start { get; set; }
            public string User { get; set; }
            public string Vendor { get; set; }
            public XElement Expires { get; set; }

            /// <summary>
            /// Returns the Expires value attribute, or an empty string when there is no Expires
            /// Property; a Property without a value attribute yields null. The analyzer treats
            /// null, empty and whitespace alike as not borrowed.
            /// </summary>
            public string BorrowExpires
            {
                get
                {
                    if (Expires != null)
                    {
                        return (string)Expires.Attribute("value");
                    }

                    return "";
                }
            }
        }
    }
}
