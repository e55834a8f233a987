/*
 * Describes one alert condition by ID, with where, operator, level and up to three parameters, all
 * kept as strings.
 */
namespace BravaTia.Server.VO
{
    public class AlertQuery
    {
        public int ID { get; set; }
        public string Where { get; set; }
        public string Operator { get; set; }
        public string Level { get; set; }
        public string Parameter { get; set; }
        public string Parameter2 { get; set; }
        public string Parameter3 { get; set; }

    }
}
