/*
 * Builds a plug-in list the way the configuration form does, loads it with PluginsLoader and
 * registers each result in LMPluginsManager. The list holds one entry whose dll does not exist and
 * one for the RLM plug-in; the bad path is skipped without an exception, so exactly one plug-in
 * loads.
 */
using System;
using System.IO;
using BravaTia.LicenseManager.Plugin;
using SeltaNo.Shared.LicenseServerPlugin;
using Xunit;

public class PluginHostTests
{
    // As 026's ConfigurationForm.InitLicenseManagersPlugins wires it: load the list, register each plug-in.
    [Fact]
    public void LoadsPluginsFromListAndSkipsABadPath()
    {
        var list = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerPlugin.xml");
        File.WriteAllText(list, "<Plugins><Plugin path=\"missing/Nothing.dll\" descriptors=\"X\"/>" +
                                "<Plugin path=\"BravaTia.LicenseManager.Plugin.RLM.dll\" descriptors=\"RLM,RLM Cloud\"/></Plugins>");

        var plugins = PluginsLoader<IPluginInitiator>.Instance.LoadPlugins(list);
        var manager = new LMPluginsManager();
        foreach (var plugin in plugins)
        {
            manager.AddPluginInitiator(plugin.Plugin);
            manager.AddSupportedLicenseServerType(plugin.PluginDescriptors, plugin.Plugin.LicenseManagerType);
        }

        var loaded = Assert.Single(plugins);
        Assert.Equal(new[] { "RLM", "RLM Cloud" }, loaded.PluginDescriptors);
        // Every descriptor of a plug-in is registered against its LicenseManagerType, so RLM Cloud
        // resolves to the RLM type in the static LicenseManagersTypes map.
        Assert.Equal("RLM", LMPluginsManager.LicenseManagersTypes["RLM Cloud"].Type);
        Assert.NotNull(manager.PluginInitiators["RLM"].CreatePlugin());
        Assert.Equal("BravaTia Generic", LMPluginsManager.LicenseServerTypeUnifiedXML.Type);
        Assert.True(LMPluginsManager.LicenseServerTypeUnifiedXML.SupportDenials);
        Assert.Equal("Unmanaged", LMPluginsManager.LicenseServerTypeUnmanaged.Type);
    }
}
