/*
 * Adds a ProcessName to the base project-to-session request, picking the session by process.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class SetProjectToUsageSessionByProcessRequest : SetProjectToUsageSessionRequest
    {
        #region Properties

        public string ProcessName { get; set; }

        #endregion
    }
}
