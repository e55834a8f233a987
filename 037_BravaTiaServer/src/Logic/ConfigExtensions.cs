/*
 * Extension methods over ConfigService that turn raw configuration keys into typed settings: the
 * guest account flag, the default time zone pair, the trusted domain list, the trusted
 * authentication switch and the email settings. Reads fall back to defaults through the service's
 * typed getters, and writes report whether any stored value changed.
 */
using BravaTia.Server.DAL.Domain;
using BravaTia.Server.DAL.Repositories;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.VO;
using BravaTia.Shared.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BravaTia.Server.Logic
{
    public static class ConfigExtensions
    {
        /// <summary>
        /// Built once so every split reuses the same separator array.
        /// </summary>
        private static readonly char[] _trustedDomainSeparator = new char[] { ConfigService.TrustedDomainsSeparator };

        public static bool GetEnableGuestAccount(this ConfigService config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // Missing or unparsable values read as false.
            return config.GetBool(ConfigService.EnableGuestAccount, false);
        }

        public static bool SetEnableGuestAccount(this ConfigService config, bool enableGuestAccount)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // Stored as "True" or "False"; the result is true only when the stored text actually
            // changed.
            return config.SetValue(ConfigService.EnableGuestAccount, enableGuestAccount);
        }

        public static DefaultTimeZoneSettings GetDefaultTimeZoneSettings(this ConfigService config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // Each field is read on its own, so a missing time zone name gives null while the flag
            // is still read.
            return new DefaultTimeZoneSettings
            {
                UseDefaultTimeZoneSetting = config.GetBool(ConfigService.UseDefaultTimeZone, false),
                DefaultTimeZoneSetting = config.Get(ConfigService.DefaultTimeZone),
            };
        }

        public static bool SetDefaultTimeZoneSettings(this ConfigService config, DefaultTimeZoneSettings defaultTimeZoneSettings)
        {
            // The null check for config happens in the overload this delegates to.
            if (defaultTimeZoneSettings == null)
                throw new ArgumentNullException(nameof(defaultTimeZoneSettings));
            return config.SetDefaultTimeZoneSettings(defaultTimeZoneSettings.UseDefaultTimeZoneSetting, defaultTimeZoneSettings.DefaultTimeZoneSetting);
        }

        public static bool SetDefaultTimeZoneSettings(this ConfigService config, UpdateDefaultTimeZoneSettingRequest defaultTimeZoneSettings)
        {
            if (defaultTimeZoneSettings == null)
                throw new ArgumentNullException(nameof(defaultTimeZoneSettings));
            // Same write as the settings-object overload, fed from a service request instead.
            return config.SetDefaultTimeZoneSettings(
                defaultTimeZoneSettings.UseDefaultTimeZoneSetting,
                defaultTimeZoneSettings.DefaultTimeZoneSetting);
        }

        public static bool SetDefaultTimeZoneSettings(this ConfigService config, bool useDefaultTimeZoneSetting, string defaultTimeZoneSetting)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // Both values are written (| does not short-circuit). SetValue returns false when a
            // value is unchanged, so the result is true when either value changed.
            return config.SetValue(ConfigService.UseDefaultTimeZone, useDefaultTimeZoneSetting)
                | config.SetValue(ConfigService.DefaultTimeZone, defaultTimeZoneSetting);
        }

        public static ICollection<string> GetTrustedDomains(this ConfigService config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            var trustedDomains = config.GetConfig(ConfigService.TrustedDomains);
            // Example: "a.local; b.local;;c" gives ["a.local", "b.local", "c"]; a missing row or
            // empty value gives an empty array.
            if (!string.IsNullOrEmpty(trustedDomains?.ConfigVal))
                return trustedDomains.ConfigVal.Split(_trustedDomainSeparator, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).ToList();
            else
                return Array.Empty<string>();
        }

        public static bool EnabledTrustedAuthentication(this ConfigService config)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            // Counts as enabled only when trusted authentication and ACL use are both switched on.
            return config.GetBool(ConfigService.UseTrustedAuthentication, false) && config.GetBool(ConfigService.UseAcl, false);
        }

        public static EmailSettings GetEmailSettings(this ConfigService Config)
        {
            // Each field is read separately; a missing port reads as 0 and a missing SSL flag as
            // false.
            return new EmailSettings
            {
                Server = Config.Get(ConfigService.EmailServer),
                Port = Config.GetInt(ConfigService.EmailPort, 0),
                From = Config.Get(ConfigService.EmailForm),
                To = Config.Get(ConfigService.EmailRecipient),
                User = Config.Get(ConfigService.EmailUser),
                Password = Config.Get(ConfigService.EmailPassword),
                UseSSL = Config.GetBool(ConfigService.EmailUseSSL, false)
            };
        }
    }
}
