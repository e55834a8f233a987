/*
 * Holds one session record from a session list response, with all values as strings.
 * SessionResponseMessage fills a list of these by matching property names to JSON keys. A key
 * missing from the input leaves its property null.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class Session
    {
        public string sid { get; set; }
        public string acc { get; set; }
        public string haspid { get; set; }
        public string haspname { get; set; }
        public string prid { get; set; }
        public string productname { get; set; }
        public string prv { get; set; }
        public string fid { get; set; }
        public string fn { get; set; }
        public string cli { get; set; }
        public string usr { get; set; }
        public string scrn { get; set; }
        public string mch { get; set; }
        public string pid { get; set; }
        public string lt { get; set; }
        public string rt { get; set; }
    }
}
