namespace BravaTia.Server.VO
{
    /// <summary>
    /// The GET_VENDORS_LIST filter: vendors of one server (empty for all), optionally only those
    /// found on enabled servers.
    /// </summary>
    public class ServerResponse
    {
        public ServerResponse()
        {
        }

        public ServerResponse(string serverName, bool includeFromEnabledServersOnly)
        {
            ServerName = serverName;
            IncludeFromEnabledServersOnly = includeFromEnabledServersOnly;
        }

        public string ServerName { get; set; }
        public bool IncludeFromEnabledServersOnly { get; set; }
    }
}
