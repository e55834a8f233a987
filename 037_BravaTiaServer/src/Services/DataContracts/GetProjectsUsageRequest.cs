/*
 * Request for project usage that carries an IsCurrent flag and a UsageSessionID.
 */
using BravaTia.Shared.VO;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class GetProjectsUsageRequest : BaseRequest
    {
        public bool IsCurrent { get; set; }
        public int UsageSessionID { get; set; }
    }
}
