/*
 * Registry of license-server plugins. Each instance holds plugins keyed by server ID, and type
 * config controls and plugin initiators keyed by type string. The Instance map of managers, the
 * type-description map and the two built-in types are static and shared by every manager.
 * Initiators and config controls are stored once per type string, and a control is created from an
 * initiator the first time its type is added.
 */
using log4net;
using BravaTia.LicenseManager.Plugin;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;

namespace SeltaNo.Shared.LicenseServerPlugin
{
    public class LMPluginsManager
    {
        /// <summary>
        /// Keyed by server ID; ClearPlugins empties only this map.
        /// </summary>
        private Dictionary<int, ILicenseManagerPlugin> _licenseManagersPlugin = new Dictionary<int, ILicenseManagerPlugin>();
        private Dictionary<string, LicenseServerTypeConfigControl> _licenseManagersTypesConfigControls = new Dictionary<string, LicenseServerTypeConfigControl>();
        private Dictionary<string, IPluginInitiator> _licenseManagersPluginInitiators = new Dictionary<string, IPluginInitiator>();

        /// <summary>
        /// This class never adds entries to it; callers manage managers by key through the Instance
        /// property.
        /// </summary>
        private static Dictionary<string, LMPluginsManager> _instance = new Dictionary<string, LMPluginsManager>();
        /// <summary>
        /// Static, so AddOrReplaceServerPlugin and AddSupportedLicenseServerType on any instance
        /// write to this one shared map. Several descriptions can point at the same type.
        /// </summary>
        private static Dictionary<string, ILicenseServerType> _licenseManagersTypes = new Dictionary<string, ILicenseServerType>();
        private static ILicenseServerType _lmTypeUnifiedXML = new LicenseServerTypeUnifiedXml();
        private static ILicenseServerType _lmTypeUnmanaged = new LicenseServerTypeUnmanaged();

        public static Dictionary<string, LMPluginsManager> Instance
        {
            get
            {
                return _instance;
            }
        }

        public static Dictionary<string, ILicenseServerType> LicenseManagersTypes
        {
            get
            {
                return _licenseManagersTypes;
            }
        }

        public static ILicenseServerType LicenseServerTypeUnifiedXML
        {
            get
            {
                return _lmTypeUnifiedXML;
            }
        }

        public static ILicenseServerType LicenseServerTypeUnmanaged
        {
            get
            {
                return _lmTypeUnmanaged;
            }
        }

        public static string LicenseServerTypeAppManager { get; } = "BravaTia App Manager";

        public Dictionary<int, ILicenseManagerPlugin> LicenseManagersPlugin
        {
            get
            {
                return _licenseManagersPlugin;
            }
        }

        public Dictionary<string, LicenseServerTypeConfigControl> SupportedTypesConfigControls
        {
            get
            {
                return _licenseManagersTypesConfigControls;
            }
        }

        public void AddOrReplaceServerPlugin(int serverID, string typeDescription, ILicenseServerType licenseServerType, ILicenseManagerPlugin serverPlugin)
        {
            // Indexer assignment replaces an existing entry with the same server ID or description
            // instead of throwing.
            _licenseManagersPlugin[serverID] = serverPlugin;
            _licenseManagersTypes[typeDescription] = licenseServerType;
        }

        public ILicenseManagerPlugin GetServerPlugin(int serverID)
        {
            ILicenseManagerPlugin retVal = null;
            // An unknown server ID yields null.
            if (_licenseManagersPlugin.ContainsKey(serverID))
            {
                retVal = _licenseManagersPlugin[serverID];
            }
            return retVal;
        }



        public void AddSupportedLicenseServerType(List<string> descriptions, ILicenseServerType licenseServerType)
        {
            _licenseManagersTypes.AddRangeOfKeysWithSameValue(descriptions, licenseServerType);
        }

        public void AddLicenseServerTypeConfigControl(ILicenseServerType serverType, IPluginInitiator pi)
        {
            // Only the first control per type string is kept; later calls for that type do not
            // call CreateTypeConfigControl again.
            if (!_licenseManagersTypesConfigControls.ContainsKey(serverType.Type))
            {
                LicenseServerTypeConfigControl typeConfigControl = null;
                try
                {
                    typeConfigControl = pi.CreateTypeConfigControl();
                }
                catch (Exception)
                {
                    // Failed creating type config control
                }
                // If creation threw or returned null, nothing is stored, so a later call for the
                // same type tries to create the control again.
                if (typeConfigControl != null)
                {
                    _licenseManagersTypesConfigControls.Add(serverType.Type, typeConfigControl);
                }
            }
        }

        public void AddPluginInitiator(IPluginInitiator pi)
        {
            // The first initiator registered for a type string wins; later ones for that type are
            // silently ignored.
            if (!_licenseManagersPluginInitiators.ContainsKey(pi.LicenseManagerType.Type))
            {
                _licenseManagersPluginInitiators.Add(pi.LicenseManagerType.Type, pi);
            }

        }

        public Dictionary<string, IPluginInitiator> PluginInitiators
        {
            get
            {
                return _licenseManagersPluginInitiators;
            }
        }

        public void ClearPlugins()
        {
            // Type descriptions, config controls and initiators stay registered; only the
            // per-server plugins are removed.
            _licenseManagersPlugin.Clear();
        }
    }
}
