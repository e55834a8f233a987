using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using log4net;

namespace BravaTia.Shared.Public
{
    /// <summary>
    /// MAC address, IP address and host name of a machine of the local network, read from this
    /// machine's ARP table (/proc/net/arp) and DNS.
    /// </summary>
    public class IPInfo
    {
        public static string ArpTablePath = "/proc/net/arp";

        public string MacAddress { get; set; }
        public string IPAddress { get; set; }
        public string HostName { get; set; }

        /// <summary>
        /// Every entry of the ARP table; empty (logged) when it cannot be read.
        /// </summary>
        public static List<IPInfo> GetIPInfo(ILog logger)
        {
            var result = new List<IPInfo>();
            try
            {
                // Lines after the header: "IP address  HW type  Flags  HW address  Mask  Device".
                foreach (var line in File.ReadAllLines(ArpTablePath).Skip(1))
                {
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                        result.Add(new IPInfo { IPAddress = parts[0], MacAddress = parts[3].Replace(':', '-'), HostName = GetHostName(parts[0]) });
                }
            }
            catch (Exception e)
            {
                logger?.Error("Failed to read the ARP table " + ArpTablePath, e);
            }
            return result;
        }

        /// <summary>
        /// The entry of one MAC address (compared without case and separators), or null.
        /// </summary>
        public static IPInfo GetIPInfo(string macAddress, ILog logger)
        {
            Func<string, string> norm = m => (m ?? "").ToLower().Replace("-", "").Replace(":", "");
            return GetIPInfo(logger).FirstOrDefault(i => norm(i.MacAddress) == norm(macAddress));
        }

        private static string GetHostName(string ip)
        {
            try
            {
                return Dns.GetHostEntry(ip).HostName;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
