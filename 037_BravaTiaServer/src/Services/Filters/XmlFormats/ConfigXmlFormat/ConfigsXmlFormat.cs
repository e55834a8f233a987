namespace BravaTia.Server.Services.Filters.XmlFormats.ConfigXmlFormat
{
    /// <summary>
    /// The XML root element is JALDERENConfig, holding a list of key and value pairs.
    /// </summary>
    [System.Xml.Serialization.XmlRoot("JALDERENConfig")]
    public class ConfigsXmlFormat
    {
        public ConfigFormat[] Config { get; set; }
    }
    public class ConfigFormat
    {
        public string ConfigKey { get; set; }
        public string Value { get; set; }
    }
}
