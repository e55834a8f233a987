/*
 * A list of feature statistics with a separately stored total count.
 */
using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    public class LicensesResult
    {

        public IList<FeatureStatistics> Features { get; set; }
        public int TotalCount { get; set; }


    }
}
