/*
 * Lists the route instruction columns written for RouteInstructionDisplay rows, mostly under their
 * member names.
 */
using CsvHelper.Configuration;
using BravaTia.Server.Services.DataContracts.Router;

namespace BravaTia.Server.Logic.Export.Csv.Mapping
{
    internal class RouteInstructionMap : ClassMap<RouteInstructionDisplay>
    {
        public RouteInstructionMap()
        {
            Map(m => m.Enabled);
            Map(m => m.ClientIPStart);
            Map(m => m.ClientIPEnd);
            Map(m => m.ListenerPort);
            Map(m => m.ListenerPortProtocol);
            // The string forms of the target hosts and limit periods are written, with headers
            // that drop the String suffix.
            Map(m => m.TargetHostsString).Name("TargetHosts");
            Map(m => m.Deny);
            Map(m => m.LimitPeriodsString).Name("LimitPeriods");
            Map(m => m.ApplicationName);
            Map(m => m.EntityName);
        }
    }
}
