/*
 * Version, IP and host name that a router reports about itself; ToString gives them as one log
 * line.
 */
namespace BravaTia.Server.Services.DataContracts.Router
{
    public class RouterDetails
    {
        public string Version { get; set; }
        public string IP { get; set; }
        public string Hostname { get; set; }
        public override string ToString()
        {
            return $"Hostname:{Hostname} IP:{IP} Ver:{Version}";
        }
    }
}
