using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The UPDATE_LICENSES_SHOW_IN_STATISTICS request: license IDs to show in statistics and IDs
    /// not to show; both lists start empty.
    /// </summary>
    public class UpdateLicensesShowListRequest
    {
        public List<string> ShowList { get; set; } = new List<string>();
        public List<string> DoNotShowList { get; set; } = new List<string>();
    }
}
