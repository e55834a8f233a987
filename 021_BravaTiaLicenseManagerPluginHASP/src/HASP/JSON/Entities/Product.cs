/*
 * Holds one product record from a product list response as string properties.
 * ProductResponseMessage fills a list of these and looks one up by ndx, ven and haspid together.
 * Those three must be set on each record for the lookup to work. Other properties simply stay null
 * when their JSON key is missing.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class Product
    {
        public string ndx { get; set; }
        public string prid { get; set; }
        public string prname { get; set; }
        public string isloc { get; set; }
        public string loc { get; set; }
        public string vid { get; set; }
        public string ven { get; set; }
        public string haspname { get; set; }
        public string haspid { get; set; }
        public string parentid { get; set; }
        public string isc { get; set; }
        public string logl { get; set; }
        public string lc { get; set; }
        public string seats { get; set; }
        public string seatsfree { get; set; }
        public string isdet { get; set; }
        public string time { get; set; }
        public string time_acc { get; set; }
        public string reslic { get; set; }
        public string resper { get; set; }
        public string detc { get; set; }
        public string cloned { get; set; }
        public string cp { get; set; }
        public string details { get; set; }
        public string flags { get; set; }
    }
}
