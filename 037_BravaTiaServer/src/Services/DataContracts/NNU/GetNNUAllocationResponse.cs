using BravaTia.Server.Logic.Export;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The allocation rows of one page (or of the chart) and the count of all rows; exportable
    /// through the explicit IExportable implementation.
    /// </summary>
    public class GetNNUAllocationResponse : BaseResponse, IExportable<NNUAllocation>
    {
        public IList<NNUAllocation> Allocations { get; set; }
        public int TotalCount { get; set; }

        List<NNUAllocation> IExportable<NNUAllocation>.Export() => Allocations?.ToList();
    }
}
