using System.Collections.Generic;

namespace BravaTia.Server.VO
{
    /// <summary>
    /// The ENABLE_OR_DISABLE_USERS request: Action "enable" (anything else disables) applied to
    /// Users.
    /// </summary>
    public class UpdateMultipleUsersRequest
    {
        public string Action { get; set; }
        public List<UserVal> Users { get; set; }
    }
}
