/*
 * Holds the five text fields that RationalJAZZHelper extracts from one JAZZ statement.
 */
namespace BravaTia.LicenseManager.Plugin.Flexlm.Flexlm
{
    public class RationalJAZZStruct
    {
        public string Feature { get; set; }
        public string User { get; set; }
        public string Server { get; set; }
        public string Product { get; set; }
        public string Role { get; set; }

    }
}
