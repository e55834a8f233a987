using BravaTia.Server.Logic.Export;
using System.Collections.Generic;
using System.Linq;

namespace BravaTia.Server.Services.DataContracts.NNU
{
    /// <summary>
    /// The usage rows of one page and the count of all rows; exportable through the explicit
    /// IExportable implementation.
    /// </summary>
    public class GetNNUUsageResponse : BaseResponse, IExportable<NNUUsage>
    {
        public IList<NNUUsage> Usages { get; set; }
        public int TotalCount { get; set; }

        List<NNUUsage> IExportable<NNUUsage>.Export() => Usages?.ToList();
    }
}
