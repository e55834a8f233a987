/*
 * Summary object closing a list response; its cnt decides whether records are parsed.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class Footer
    {
        public string fhaspid { get; set; }
        public string ffea { get; set; }
        public string  cnt { get; set; }
    }
}
