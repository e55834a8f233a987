/*
 * Reads two debug switches through System.Configuration. A missing element still yields an element
 * object with its defaults, so absent markup reads as false for both flags: pooling logging off
 * and the usage hash not disabled.
 */
using System.Configuration;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Section debugOptionsGroup/debugOptions of the server's config file: &lt;debugOptions&gt;&lt;logPooling enabled="true"/&gt;&lt;usageHash disabled="true"/&gt;&lt;/debugOptions&gt;.
    /// </summary>
    public class DebugOptionsSection : ConfigurationSection
    {
        [ConfigurationProperty("logPooling")]
        public EnabledElement LogPooling => (EnabledElement)this["logPooling"];

        [ConfigurationProperty("usageHash")]
        public DisabledElement UsageHash => (DisabledElement)this["usageHash"];

        public class DisabledElement : ConfigurationElement
        {
            /// <summary>
            /// Inverted sense: false, the default, means the usage hash stays on, and only
            /// disabled="true" turns it off.
            /// </summary>
            [ConfigurationProperty("disabled", DefaultValue = false)]
            public bool Disabled => (bool)this["disabled"];
        }

        public class EnabledElement : ConfigurationElement
        {
            [ConfigurationProperty("enabled", DefaultValue = false)]
            public bool Enabled => (bool)this["enabled"];
        }
    }
}
