/*
 * Reads the server host, MAC and port from the first line of a license file that starts with
 * SERVER. The three-field pattern is tried first, then the two-field one. Scanning stops at that
 * first SERVER line even if neither pattern matches, leaving the properties unset.
 */
using System;
using System.Collections.Generic;
using BravaTia.LicenseManager.Plugin.Common;
using System.Text.RegularExpressions;

namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
	public class FlexLicenseFileHeader : ILicenseFileHeader
	{
		public string Server { get; set; }
		public string MAC { get; set; }
		public string Port { get; set; }

		/// <summary>
		/// The greedy groups give the last token to the last group: "SERVER a b c d" yields host "a
		/// b", MAC "c" and port "d".
		/// </summary>
		private static Regex REG_SERVER_MAC_PORT = new Regex("SERVER (?<host>.*) (?<MAC>.*) (?<port>.*)");
		private static Regex REG_SERVER_MAC = new Regex("SERVER (?<host>.*) (?<MAC>.*)");
   
        public void Read(List<String> fileContent)
		{
            foreach (string line in fileContent)
            {
                if (line.Trim().StartsWith("SERVER"))
                {
                    var match = REG_SERVER_MAC_PORT.Match(line);
                    if (match.Success)
                    {
                        Server = match.Groups["host"].Value;
                        MAC    = match.Groups["MAC"].Value;
                        Port   = match.Groups["port"].Value;
                        return;
                    }
                    else
                    {

                        match = REG_SERVER_MAC.Match(line);
                        if (match.Success)
                        {
                            Server = match.Groups["host"].Value;
                            MAC = match.Groups["MAC"].Value;
                            return;
                        }

                    }
                    break;
                }
            }

		}
	}

}
