/*
 * Immutable identity of a server: its name, its MAC text and a Guid, copied as given with no
 * validation.
 */
using System;

namespace OnlineLicenseGeneratorConsumer.DataParameters
{
    public class ServerInfo
    {
        public ServerInfo(string serverName, string serverMac, Guid uniqueId)
        {
            ServerName = serverName;
            ServerMac = serverMac;
            UniqueId = uniqueId;
        }

        public string ServerName { get; }

        public string ServerMac { get; }

        public Guid UniqueId { get; }
    }
}
