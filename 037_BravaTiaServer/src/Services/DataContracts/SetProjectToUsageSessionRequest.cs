/*
 * Links ProjectID to a usage session found by user, workstation and UTC process start time;
 * subclasses add a feature or process name.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class SetProjectToUsageSessionRequest : BaseRequest
    {
        #region Properties

        public int ProjectID { get; set; }

        public string Username { get; set; }

        public string Workstation { get; set; }

        public SlimDateTime ProcessStartTimeUTC { get; set; }
        #endregion
    }
}
