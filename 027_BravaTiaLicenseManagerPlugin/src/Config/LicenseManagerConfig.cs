/*
 * Abstract base for a license server type's configuration. Init(Dictionary) stores the raw
 * settings in _config. The explicit Init(ILicenseServerBase) stores the server, recreates the
 * output, status and stop command lists, and lets the subclass fill them in BuildCommands. The
 * interface exposes those lists with setters that throw and offers no start command. Subclasses
 * decide license removal support, and several behaviour flags get their defaults here; the time
 * zone comes from the server.
 */
using log4net;
using BravaTia.LicenseManager.Plugin.Common;
using BravaTia.LicenseManager.Plugin.Config.UI;
using BravaTia.Shared.Public;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BravaTia.LicenseManager.Plugin.Config
{
    public abstract class LicenseManagerConfig : ILicenseManagerConfig
    {
        protected Dictionary<string, string> _config = new Dictionary<string, string>();

        protected LicenseManagerCommands _outputCommands = new LicenseManagerCommands();
        protected LicenseManagerCommands _statusCommands = new LicenseManagerCommands();
        protected LicenseManagerCommands _stopCommands = new LicenseManagerCommands();

        protected string _removeLicenseCommand = null;

        protected ILicenseServerBase _baseServer = null;

        TimeZoneInfo ILicenseManagerConfig.Timezone
        {
            get
            {
                // The if controls the whole try/catch. The result falls back to the machine's
                // local zone when no server is set, or when FindSystemTimeZoneById throws for a
                // null or unknown id, because the catch swallows every exception.
                var tz = TimeZoneInfo.Local;
                if (_baseServer != null)
                try
                {
                    tz = TimeZoneInfo.FindSystemTimeZoneById(_baseServer.TimeZone);
                }
                catch
                {
                }
                return tz;
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public ILicenseServerBase BaseServer => _baseServer;

        /// <summary>
        /// The type (descriptor) of the plug-in this config belongs to; set by LicenseManagerPlugin.
        /// </summary>
        public string TypeName { get; set; }

        LicenseManagerCommands ILicenseManagerConfig.StatusCommandLine { get => _statusCommands; set => throw new NotImplementedException(); }
        LicenseManagerCommands ILicenseManagerConfig.FeaturesCommandLines { get => _outputCommands; set => throw new NotImplementedException(); }
        LicenseManagerCommands ILicenseManagerConfig.StopCommandLine { get => _stopCommands; set => throw new NotImplementedException(); }
        /// <summary>
        /// Both accessors throw, so callers must not use StartCommandLine on this base.
        /// </summary>
        LicenseManagerCommands ILicenseManagerConfig.StartCommandLine { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        protected abstract void BuildCommands(ILicenseServerBase baseServer);

        public abstract bool SupportsLicenseRemoval { get; }

        protected virtual string BuildRemoveLicenseCommand(ILicenseInUse licenseInUse, string featureName) => null;

        void ILicenseManagerConfig.Init(ILicenseServerBase baseServer)
        {
            _baseServer = baseServer;
            try
            {
                // Fresh lists on every call, so initializing again replaces the earlier commands
                // instead of adding to them. If BuildCommands throws, the error is logged rather
                // than rethrown, and the lists keep whatever was added before the throw.
                _outputCommands = new LicenseManagerCommands();
                _statusCommands = new LicenseManagerCommands();
                _stopCommands = new LicenseManagerCommands();
                // If a subclass reads _config here, Init(configItems) has to run before this
                // method.
                BuildCommands(_baseServer);
            }
            catch (Exception ex)
            {
                PluginLogger.Instance().Error(String.Format("Error initializing commands for server {0}", _baseServer.Description), ex);
            }
        }

        /// <summary>
        /// Keeps the caller's dictionary itself, so later changes to it show up in _config.
        /// </summary>
        public void Init(Dictionary<string, string> configItems)
        {
            _config = configItems;
        }

        /// <summary>
        /// Returns null when removal is unsupported, when BuildRemoveLicenseCommand throws (after
        /// logging), or when the builder returns null, as the default one does; callers must check
        /// for null.
        /// </summary>
        public virtual string GetRemoveLicenseCommandData(ILicenseInUse licenseInUse, string featureName)
        {
            string outData;

            if (this.SupportsLicenseRemoval)
            {
                try
                {
                    outData = this.BuildRemoveLicenseCommand(licenseInUse, featureName);
                }
                catch (Exception e)
                {
                    outData = null;
                    PluginLogger.Instance().Error("Error while building license removal command ", e);
                }
            }
            else
            {
                PluginLogger.Instance().ErrorFormat("License Removal is not supported by this plugin");
                outData = null;
            }

            return outData;
        }

        public abstract bool SupportInsertNewSessionInCompletion(string vendor);
        public virtual bool UsePartialVendorNameInDenials => false;

        public virtual bool SupportIsMasterAnalyzing => false;

        public virtual bool SuppressActiveSessionsByFeatureDefinitionInDB => false;

        public virtual bool UseBravaTiaToCompletePackageData => true;
        public virtual bool NeedProcessingForSupportOfSpacesInUserNames => true;
    }
}
