/*
 * Ties a project's ID and name to a UTC start time and an optional UTC end time.
 */
using System;

namespace BravaTia.Server.VO
{
    public class ProjectUsageVO
    {
        public DateTime StartDateUTC { get; set; }
        public DateTime? EndDateUTC { get; set; }
        public int ProjectID { get; set; }
        public string ProjectName { get; set; }
    }
}
