/*
 * Holds one feature record from a list response, with every value kept as a string.
 * FeatureResponseMessage builds a list of these with JavaScriptSerializer, which sets each
 * property from the JSON key with its name. A key absent from a record leaves its property null,
 * so callers must expect nulls as well as text that still needs parsing.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class Feature
    {
        public string ndx { get; set; }
        public string ven { get; set; }
        public string haspname { get; set; }
        public string haspid { get; set; }
        public string file { get; set; }
        public string ip { get; set; }
        public string fid { get; set; }
        public string fn { get; set; }
        public string loc { get; set; }
        public string isloc { get; set; }
        public string acc { get; set; }
        public string cnt { get; set; }
        public string logc { get; set; }
        public string logl { get; set; }
        public string det { get; set; }
        public string detc { get; set; }
        public string locked { get; set; }
        public string dis { get; set; }
        public string ex { get; set; }
        public string unusable { get; set; }
        public string lic { get; set; }
        public string sesc { get; set; }
        public string prname { get; set; }
        public string prid { get; set; }
        public string typ { get; set; }
    }
}
