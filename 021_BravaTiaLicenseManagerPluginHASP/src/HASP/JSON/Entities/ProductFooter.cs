/*
 * Footer for product lists, holding Footer's fields plus enabledetach, all as strings.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class ProductFooter
    {
        public string fhaspid { get; set; }
        public string ffea { get; set; }
        public string cnt { get; set; }
        public string enabledetach { get; set; }

    }
}
