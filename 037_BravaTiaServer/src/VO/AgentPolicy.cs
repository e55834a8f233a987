/*
 * Builds agent behaviour settings from configuration in one step. CreateFromConfig reads the raw
 * keys and derives combined project flags from three of them. Its property values stay fixed
 * afterwards because the setters are private. The public constructor yields all flags false, all
 * numbers zero and all strings null.
 */
using System;
using BravaTia.Server.Logic;

namespace BravaTia.Server.VO
{
    public sealed class AgentPolicy
    {
        public AgentPolicy() { }

        public bool HideAgentExitOption { get; private set; }
        public bool HideAgentConfigOption { get; private set; }
        public bool HideAgentServerQueryOption { get; private set; }
        public bool HideAgentProjectsContextMenu { get; private set; }
        public bool AllowCreateProjectInAgent { get; private set; }
        public string ProjectEnvVarName { get; private set; }
        public bool ReleaseIdleSessions { get; private set; }
        public int DefaultKeepAliveInterval { get; private set; }
        public int ShutdownDuration { get; private set; }
        public bool HideAgentSetArcgisLevel { get; private set; }
        public bool LogProjectInformation { get; private set; }
        public bool UseBravaTiaProjectsImplementation { get; private set; }
        public int AgentTokenInquiryIntervalSec { get; private set; }
        public int AgentTokenAgeSec { get; private set; }

        public static AgentPolicy CreateFromConfig(ConfigService configService)
        {
            if (configService == null) throw new ArgumentNullException(nameof(configService));

            // These four values feed several derived properties below, so each is read once up
            // front.
            var useBravaTiaProjects = configService.GetBool("projects_use_bravatia_implementation", defaultValue: false);
            var useProjectSelectToolAtAgent = configService.GetBool("use_project_select_tool_at_agent", defaultValue: false);
            var hideProjectsMenu = configService.GetBool("agent_hide_projects_context_menu", defaultValue: false);
            var allowCreateProject = configService.GetBool("allow_creating_projects_in_agent", defaultValue: false);

            // The keep-alive value is multiplied by 1000, so 30 becomes 30000 and a missing key
            // gives -1000. AllowCreateProjectInAgent needs all three project flags on.
            // HideAgentProjectsContextMenu is true only with the projects implementation flag on
            // and either the hide flag set or the select tool off. ProjectEnvVarName is null
            // whenever the projects implementation flag is on.
            var result = new AgentPolicy
            {
                HideAgentExitOption = configService.GetBool("agent_hide_exit", defaultValue: false),
                HideAgentConfigOption = configService.GetBool("agent_hide_configuration", defaultValue: false),
                HideAgentServerQueryOption = configService.GetBool("agent_hide_server_status_query", defaultValue: false),
                HideAgentSetArcgisLevel = configService.GetBool("agent_hide_set_arcgis_level", defaultValue: false),
                DefaultKeepAliveInterval = configService.GetInt("agent_keepalive_message_interval", -1) * 1000,
                ReleaseIdleSessions = configService.GetBool("shut_idle_sessions", defaultValue: false),
                ShutdownDuration = configService.GetInt("shutdown_duration", -1),
                LogProjectInformation = useProjectSelectToolAtAgent,
                UseBravaTiaProjectsImplementation = useBravaTiaProjects,
                AllowCreateProjectInAgent = useBravaTiaProjects && allowCreateProject && useProjectSelectToolAtAgent,
                HideAgentProjectsContextMenu = useBravaTiaProjects && (hideProjectsMenu || !useProjectSelectToolAtAgent),
                ProjectEnvVarName = useBravaTiaProjects ? null : configService.Get("projects_environment_var_name"),
                AgentTokenInquiryIntervalSec = configService.GetInt("agent_token_inquiry_interval_sec", -1),
                AgentTokenAgeSec = configService.GetInt("agent_token_age_sec", -1)
            };

            return result;
        }

    }
}
