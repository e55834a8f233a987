/*
 * A flag for using a default time zone and that time zone's setting as a string.
 */
namespace BravaTia.Server.VO
{
    public class DefaultTimeZoneSettings
    {
        public bool UseDefaultTimeZoneSetting { get; set; }

       public string DefaultTimeZoneSetting { get; set; }
    }
}
