/*
 * Carries five client policy settings fixed at construction: a light-version flag, a list of
 * software names, and flags for hiding the exit option, the server query and the configuration,
 * each read back through a get-only property.
 */
using System.Collections.Generic;

namespace QuadeVex.BravaTia.Client.VO
{
    public class AgentPolicy
    {
        private bool _isLightVersion;
        private List<string> _unreportedSoftwareList        ;
        private bool _hideExitOption;
        private bool _hideServerQuery;
        private bool _hideConfig;

        /// <summary>
        /// Stores the list reference as given, so later changes made by the caller or through
        /// UnreportedSoftwareList show through here, and a null list stays null.
        /// </summary>
        public AgentPolicy(bool isLightVersion, List<string> unreportedSoftwareList, bool hideExitOption, bool hideServerQuery, bool hideConfig)
        {
            _isLightVersion = isLightVersion;
            _unreportedSoftwareList = unreportedSoftwareList;
            _hideExitOption = hideExitOption;
            _hideServerQuery = hideServerQuery;
            _hideConfig = hideConfig;
        }

        public bool IsLightVersion
        {
            get { return _isLightVersion; }
        }

        public List<string> UnreportedSoftwareList
        {
            get { return _unreportedSoftwareList; }
        }

        public bool HideExitOption
        {
            get { return _hideExitOption;}
        }

        public bool HideServerQuery
        {
            get { return _hideServerQuery;}
        }

        public bool HideConfig
        {
            get { return _hideConfig;}
        }
    }
}
