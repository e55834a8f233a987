/*
 * Request carrying only the process name for a license release methods lookup.
 */
namespace BravaTia.Server.VO
{
    public class LicenseReleaseMethodsRequest
    {
        public string ProcessName { get; set; }
    }
}
