/*
 * Splits a text response at marker lines and hands the sections in order to the Diagnostics,
 * Features and, when there is a third, Devices parsers.
 */
using System;
using System.IO;

namespace BravaTia.LicenseManager.Plugin.FNE.XML
{
    public class LicenseOutputResponse
    {
        internal static readonly string SectionSeparator = "@@-----@@-----@@-----@@-----@@-----@@";
        /// <summary>
        /// Because the separator ends with the platform's Environment.NewLine, a marker followed by
        /// any other line ending does not split.
        /// </summary>
        public static string ResponseSeparator = SectionSeparator + Environment.NewLine;

        public Diagnostics Diagnostics { get; private set; }
        public Features Features { get; private set; }
        public Devices Devices { get; private set; }

        public void Deserialize(StreamReader sr)
        {
            // For example, "A" + ResponseSeparator + "B" gives ["A","B"], and empty pieces such as
            // a trailing separator are dropped.
            var sections = sr.ReadToEnd().Split(new string[] { ResponseSeparator }, StringSplitOptions.RemoveEmptyEntries);

            this.Diagnostics = new Diagnostics();
            // At least two non-empty sections are required; with fewer, the indexing throws here,
            // uncaught, unlike in the parsers.
            this.Diagnostics.Parse(sections[0]);

            this.Features = new Features();
            this.Features.Parse(sections[1]);

            // Devices is set only when there are exactly three sections; four or more leave it
            // null.
            if (sections.Length == 3)
            {
                this.Devices = new Devices();
                this.Devices.Parse(sections[2]);
            }
        }
    }
}
