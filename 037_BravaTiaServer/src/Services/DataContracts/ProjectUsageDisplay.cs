/*
 * Pairs a ProjectDisplay with usage start and end dates kept in UTC.
 */
using BravaTia.Shared.Enums;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class ProjectUsageDisplay
    {
        public ProjectDisplay Project { get; set; }

        public SlimDateTime StartDateUTC { get; set; }

        public SlimDateTime EndDateUTC { get; set; }
    }
}
