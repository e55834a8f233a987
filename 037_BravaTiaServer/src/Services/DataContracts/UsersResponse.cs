/*
 * Returns a list of users plus TotalNumOfUsers, a long total held apart from the list.
 */
using System.Collections.Generic;
using BravaTia.Server.DAL.Domain;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class UsersResponse : BaseResponse
    {
        #region Properties

        public IList<User> Users { get; set; }

        public long TotalNumOfUsers { get; set; }

        #endregion
    }
}
