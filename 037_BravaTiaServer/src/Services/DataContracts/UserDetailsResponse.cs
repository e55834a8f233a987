/*
 * Returns a user's base details with its projects and groups, each alongside a separately held
 * default project or default group.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.VO;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class UserDetailsResponse : BaseResponse
    {
        #region Properties

        public User UserBaseDetails { get; set; }

        public IList<ProjectDisplay> Projects { get; set; }

        public ProjectDisplay DefaultProject { get; set; }

        public IList<GroupVO> Groups { get; set; }

        public GroupVO DefaultGroup { get; set; }

        #endregion
    }
}
