using System.Configuration;

namespace BravaTia.Server.DAL.Repositories
{
    /// <summary>
    /// Section debugOptionsGroup/debugOptions of the server's config file: &lt;debugOptions&gt;&lt;logPooling enabled="true"/&gt;&lt;/debugOptions&gt;.
    /// </summary>
    public class DebugOptionsSection : ConfigurationSection
    {
        [ConfigurationProperty("logPooling")]
        public EnabledElement LogPooling => (EnabledElement)this["logPooling"];

        public class EnabledElement : ConfigurationElement
        {
            [ConfigurationProperty("enabled", DefaultValue = false)]
            public bool Enabled => (bool)this["enabled"];
        }
    }
}
