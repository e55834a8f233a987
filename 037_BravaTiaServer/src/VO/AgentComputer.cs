/*
 * Plain data describing one agent machine: host, address, signed-in user, agent version and the
 * user's idle time.
 */
namespace BravaTia.Server.VO
{
    public sealed class AgentComputer
    {
        public string Hostname { get; set; }
        public string IP { get; set; }
        public string UserName { get; set; }
        public string AgentVersion { get; set; }
        public double UserIdleTime { get; set; }
    }
}
