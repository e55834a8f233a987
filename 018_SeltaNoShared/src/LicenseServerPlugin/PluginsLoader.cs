/*
 * Loads plugins of type T from the assemblies listed in an XML config file. LoadPlugins reads the
 * /Plugins/Plugin nodes, resolves each path attribute (against the app base directory when it is
 * relative), loads that assembly and instantiates its single type assignable to T. Each plugin is
 * stored with its optional comma-separated descriptors. The loader is one instance per T, and its
 * list grows across calls. The static constructor calls PluginsSdkResolver before any plugin
 * loads.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace SeltaNo.Shared.LicenseServerPlugin
{
    public class PluginsLoader<T>
    {
        public class LoadedPlugin
        {
            public T Plugin { get; set; }
            public List<string> PluginDescriptors { get; set; }
        }

        private IList<LoadedPlugin> _loadedPlugins;

        /// <summary>
        /// Each closed generic type, such as PluginsLoader&lt;IFoo&gt;, has its own static field
        /// and therefore its own instance.
        /// </summary>
        private static PluginsLoader<T> _instance = null;

        public static PluginsLoader<T> Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new PluginsLoader<T>();
                }

                return _instance;
            }
        }

        private static readonly ILog _logger;

        static PluginsLoader()
        {
            _logger = LogManager.GetLogger(typeof(PluginsLoader<T>));
            // Initialize has an empty body; calling it runs PluginsSdkResolver's static
            // constructor, so its AssemblyResolve handler is registered before any plugin assembly
            // is loaded.
            PluginsSdkResolver.Initialize();
        }

        public IList<PluginsLoader<T>.LoadedPlugin> Plugins
        {
            get
            {
                return _loadedPlugins;
            }
        }

        /// <summary>
        /// A failure on one node is logged and the loop moves on; a missing file or a failure
        /// loading the file is logged, and the list is returned as it stands. Calling this twice
        /// with the same file adds the same plugins again.
        /// </summary>
        public IList<PluginsLoader<T>.LoadedPlugin> LoadPlugins(string configName)
        {
            try
            {
                _logger.Info(PluginsSdkResolver.CurrentSdkVersionPrintString());

                if (File.Exists(configName))
                {
                    _logger.DebugFormat("Loading plugins from file: {0}", configName);
                    var doc = new XmlDocument();
                    doc.Load(configName);
                    var nodes = doc.DocumentElement.SelectNodes(@"/Plugins/Plugin");
                    string path = "";
                    string descs;
                    int current = 0;

                    foreach (XmlNode node in nodes)
                    {
                        try
                        {
                            // A missing or blank descriptors attribute gives null descriptors.
                            // Otherwise the value is split on commas without trimming, so "a, b"
                            // gives "a" and " b".
                            descs = node.Attributes["descriptors"]? .Value;
                            if (descs?.Trim() == "")
                                descs = null;
                            // A missing path attribute makes .Value throw NullReferenceException,
                            // which the general catch logs as an assembly load failure.
                            path = node.Attributes[@"path"].Value;
                            T plugin = LoadAssembly(path, current);
                            // A null result means the assembly had no type assignable to T, so
                            // nothing is added.
                            if (plugin != null)
                            {
                                _loadedPlugins.Add(new PluginsLoader<T>.LoadedPlugin()
                                {
                                    Plugin = plugin,
                                    PluginDescriptors = descs != null ? descs.Split(",".ToCharArray()).ToList() : null
                                });
                            }
                        }
                        catch (XmlException ex)
                        {
                            _logger.Error("Failed get 'path' attribute for node " + node.Name, ex);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Failed load assembly ", ex);
                        }
                        finally
                        {
                            // The counter advances for every node, including failed ones, so the
                            // index in the log matches the node's position in the file.
                            current++;
                        }
                    }
                }
                else
                    _logger.Info(string.Format("Plugins file: {0} does not exist. No plugins will be loaded", configName));
            }
            catch (Exception ex)
            {
                _logger.Error("Error Loading plugins", ex);
            }

            return _loadedPlugins;
        }

        private PluginsLoader()
        {
            _loadedPlugins = new List<PluginsLoader<T>.LoadedPlugin>();
        }

        private T LoadAssembly(string pluginAssemblyPath, int index)
        {
            if (pluginAssemblyPath == null)
            {
                throw new ArgumentNullException(nameof(pluginAssemblyPath));
            }

            string path = Path.IsPathRooted(pluginAssemblyPath)
                ? pluginAssemblyPath
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pluginAssemblyPath);

            if (!File.Exists(path))
            {
                throw new ArgumentException("Plugin assembly file " + path + " does not exists");
            }

            AssemblyName fullname = AssemblyName.GetAssemblyName(path);

            _logger.InfoFormat("loading assembly {0}: {1}, from path {2}", index, fullname, path);

            // Dependencies that the runtime cannot locate raise AppDomain.AssemblyResolve, which
            // PluginsSdkResolver answers for the SDK assemblies.
            Assembly assembly = Assembly.LoadFile(path);

            // Each matching type is created through its public parameterless constructor.
            // SingleOrDefault gives default(T) when no type matches and throws
            // InvalidOperationException when several match; the caller's per-node catch logs that.
            return assembly.GetTypes()
                       .Where(type => typeof(T).IsAssignableFrom(type))
                       .Select(type => (T)Activator.CreateInstance(type))
                       .SingleOrDefault();
        }
    }
}
