/*
 * Response that returns a list of ProjectUsageDisplay rows.
 */
using System.Collections.Generic;

namespace BravaTia.Server.Services.DataContracts
{
    public class GetProjectsUsageResponse : BaseResponse
    {
        public List<ProjectUsageDisplay> ProjectsUsage { get; set; }
    }
}
