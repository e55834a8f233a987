/*
 * Holds the server identity sent with most requests; the parameterless constructor reads host
 * name, MAC address and unique id from ServerInfoUtility once, at construction.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;
using OnlineLicenseGeneratorConsumer.Utilities;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class BaseRequestDataContext
    {
        public BaseRequestDataContext()
        {
            ServerInfo = new ServerInfo(ServerInfoUtility.HostName, ServerInfoUtility.MacAddress, ServerInfoUtility.UniqueId);
        }

        public BaseRequestDataContext(ServerInfo serverInfo)
        {
            ServerInfo = serverInfo;
        }

        public ServerInfo ServerInfo { get; }
    }
}
