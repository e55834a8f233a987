/*
 * Holds one device record from a list response, with every value kept as a string, so numbers and
 * flags stay as text. DeviceResponseMessage fills a list of these with JavaScriptSerializer, which
 * sets each property from the JSON key of the same name. Renaming a property makes its key go
 * unread and leaves the property null. A key missing from a record also leaves its property null.
 * The implicit public parameterless constructor lets the serializer create instances.
 */
namespace BravaTia.LicenseManager.Plugin.HASP.HASP.JSON.Entities
{
    public class Device
    {
        public string ndx { get; set; }
        public string ven { get; set; }
        public string vid { get; set; }
        public string haspname { get; set; }
        public string haspid { get; set; }
        public string noid { get; set; }
        public string isc { get; set; }
        public string isloc { get; set; }
        public string loc { get; set; }
        public string ip { get; set; }
        public string typ { get; set; }
        public string cse { get; set; }
        public string led { get; set; }
        public string mass { get; set; }
        public string hasptime { get; set; }
        public string old { get; set; }
        public string fw { get; set; }
        public string logl { get; set; }
        public string cloned { get; set; }
        public string alarm { get; set; }
        public string det { get; set; }
        public string hasprod { get; set; }
        public string addrs { get; set; }
        public string bli { get; set; }
        public string dis { get; set; }
        public string vmaj { get; set; }
        public string vmin { get; set; }
        public string vb1 { get; set; }
        public string vb2 { get; set; }
        public string hostnam { get; set; }
        public string osnam { get; set; }
        public string osver { get; set; }
        public string arch { get; set; }
        public string runtm { get; set; }
        public string uptm { get; set; }
        public string sesc { get; set; }
    }
}
