/*
 * Holds a list of currently consumed license sessions alongside a TotalCount stored separately
 * from the list.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class CurrentlyConsumedResult
    {

        public IList<CurrentlyConsumedLicense> Sessions { get; set; }

        public int TotalCount { get; set; }

    }
}
