/*
 * Supplies the local machine identity that BaseRequestDataContext puts into requests: host name,
 * MAC address and a unique id. Each property is computed afresh on every read. Each catches and
 * logs its own failures and returns a fallback instead of throwing: Unknown for the two strings, a
 * new random Guid for the id.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

using log4net;


namespace OnlineLicenseGeneratorConsumer.Utilities
{
    public static class ServerInfoUtility
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ServerInfoUtility));


        public static string HostName
        {
            get
            {
                string defaultHostName = "Unknown";

                try
                {
                    return Environment.MachineName;
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to get hostname", ex);
                }

                return defaultHostName;
            }
        }

        public static string MacAddress
        {
            get
            {
                string defaultMacAddress = "Unknown";

                try
                {
                    NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

                    if (nics == null || nics.Length < 1)
                    {
                        _logger.Error("No network interfaces were found");
                    }
                    else
                    {
                        foreach (NetworkInterface adapter in nics)
                        {
                            if (adapter.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            {
                                byte[] bytes = adapter.GetPhysicalAddress().GetAddressBytes();
                                // Every qualifying adapter overwrites the value, so the last
                                // non-tunnel, non-loopback adapter in enumeration order wins.
                                // Bytes 00 1A 2B 3C 4D 5E become 00-1A-2B-3C-4D-5E, and an adapter
                                // with no hardware address gives an empty string.
                                defaultMacAddress = string.Join("-", bytes.Select(b => b.ToString("X2")));
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to get Mac address", ex);
                }

                return defaultMacAddress;
            }
        }

        public static Guid UniqueId
        {
            get
            {
                // Generated before the lookup and returned when the registry value is missing,
                // empty or not a valid Guid, so without that value every read yields a different
                // id.
                Guid defaultUniqueId = Guid.NewGuid();

                try
                {
                    string uniqueIdStr = RegistryUtility.GetRegistrySetting("UniqueId");

                    if (string.IsNullOrEmpty(uniqueIdStr))
                        return defaultUniqueId;

                    return new Guid(uniqueIdStr);
                }
                catch (Exception ex)
                {
                    _logger.Error("Failed to get UniqueId", ex);
                }

                return defaultUniqueId;
            }
        }
    }
}
