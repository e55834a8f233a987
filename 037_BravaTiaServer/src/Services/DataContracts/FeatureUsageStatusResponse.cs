/*
 * Response that holds a list of SelectedStatisticsResponse feature usage statuses.
 */
using System.Collections.Generic;

using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class FeatureUsageStatusResponse: BaseResponse
    {
        public List<SelectedStatisticsResponse> FeaturesUsageStatuses { get; set; }
    }
}
