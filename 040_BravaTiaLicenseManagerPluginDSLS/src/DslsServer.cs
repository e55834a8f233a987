/*
 * Holds a license server's name and port, both as strings.
 */
namespace BravaTia.LicenseManager.Plugin.DSLS
{
    public class DslsServer
    {
        public string Name { get; set; }
        public string Port { get; set; }
    }
}
