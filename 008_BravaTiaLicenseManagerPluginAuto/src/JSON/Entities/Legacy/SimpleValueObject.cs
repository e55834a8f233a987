/*
 * Wraps a single string value so that object-shaped fields in the legacy JSON map to one property.
 */
namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities.Legacy
{
    public class SimpleValueObject
    {
        public string value { get; set; }        
    }
}
