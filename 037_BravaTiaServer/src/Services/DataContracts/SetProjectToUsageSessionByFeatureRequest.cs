/*
 * Adds a FeatureName to the base project-to-session request, picking the session by feature.
 */
using BravaTia.Shared.VO;

namespace BravaTia.Server.Services.DataContracts
{
    public class SetProjectToUsageSessionByFeatureRequest : SetProjectToUsageSessionRequest
    {
        #region Properties

        public string FeatureName { get; set; }

        #endregion
    }
}
