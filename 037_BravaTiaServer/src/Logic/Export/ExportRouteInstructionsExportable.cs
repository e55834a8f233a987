/*
 * Wraps a list of route instructions so it can be passed to export code through IExportable.
 */
using System.Collections.Generic;
using BravaTia.Server.Services.DataContracts.Router;

namespace BravaTia.Server.Logic.Export
{
    public class ExportRouteInstructionsExportable : IExportable<RouteInstructionDisplay>
    {
        public ExportRouteInstructionsExportable(List<RouteInstructionDisplay> instructions)
        {
            Instructions = instructions;
        }

        public List<RouteInstructionDisplay> Instructions { get; set; }

        /// <summary>
        /// As an explicit implementation, this can only be called through the interface, and it
        /// returns the stored list itself.
        /// </summary>
        List<RouteInstructionDisplay> IExportable<RouteInstructionDisplay>.Export()
        {
            return Instructions;
        }
    }
}
