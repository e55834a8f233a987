/*
 * Returns UserWorkstation entries answering GetUniqueUsersWorkStationsPerVendorRequest, as one
 * list with no separate total.
 */
using System.Collections.Generic;
using BravaTia.Server.VO;
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class UniqueUsersWorkStationsPerVendorResponse : BaseResponse
    {
        #region Properties

        public List<UserWorkstation> UsersAndWorkstationsList { get; set; }

        #endregion
    }
}
