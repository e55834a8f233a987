using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The REQ_UPDATE_POLICY_DETAILS request: new values per policy name (NOLOG may hold several)
    /// for the option file OptFileID.
    /// </summary>
    public class UpdatePolicyDetailsRequest
    {
        public int OptFileID { get; set; }
        public Dictionary<string, List<string>> Policies { get; set; }
    }
}
