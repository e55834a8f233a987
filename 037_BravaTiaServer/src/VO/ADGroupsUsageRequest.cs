/*
 * Asks for the usage of the listed user groups between two UTC times, with an ordered list of
 * aggregation keys.
 */
using System;
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    internal class ADGroupsUsageRequest
    {
        public DateTime StartTimeUTC { get; set; }
        public DateTime EndTimeUTC { get; set; }
        public List<ADUsersGroup> Groups { get; set; }
        public LinkedList<string> Aggrigation { get; set; }
    }
}
