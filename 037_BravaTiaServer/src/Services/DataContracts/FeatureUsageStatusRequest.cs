/*
 * Request that carries the selected features whose usage status is wanted.
 */
using System.Collections.Generic;

using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class FeatureUsageStatusRequest : BaseRequest
    {
        public List<SelectedStatisticsRequest> Features { get; set; }
    }
}
