/*
 * Plain holder for one port row of an audit report; every property can be set only from within
 * this assembly.
 */
namespace BravaTia.Server
{
    public class AuditReportPort
    {
        public string Description { get; internal set; }
        public string Vendors { get; internal set; }
        public string Port { get; internal set; }
        public string Status { get; internal set; }
        public string Since { get; internal set; }
        public string LmType { get; internal set; }
        public string Host { get; internal set; }
    }
}
