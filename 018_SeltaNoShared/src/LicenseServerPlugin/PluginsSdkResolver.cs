/*
 * Makes plugin assemblies that were built against another build of the SDK bind to the SDK
 * assemblies already loaded in the host. The static constructor registers an AssemblyResolve
 * handler and records three host assemblies, once by name and once by name plus version.
 * ResolvePluginsSdk returns the host assembly when the requested name is known and its major and
 * minor version match; it logs a mismatch and returns null, and it returns null for any other
 * name. Initialize has no body, and calling it forces the static constructor to run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using log4net;

namespace SeltaNo.Shared.LicenseServerPlugin
{
    public static class PluginsSdkResolver
    {
        /// <summary>
        /// Keyed through SdkVersionCompatibilityComparer, so a lookup matches on name plus major
        /// and minor version only.
        /// </summary>
        private static IReadOnlyDictionary<AssemblyInfo, Assembly> SdkAssemblies { get; }
        /// <summary>
        /// Plain name lookup, used to tell SDK requests apart from unrelated assemblies.
        /// </summary>
        private static IReadOnlyDictionary<string, AssemblyInfo> SdkAssemblyInfos { get; }
        private static readonly ILog Logger;

        static PluginsSdkResolver()
        {
            Logger = LogManager.GetLogger(typeof(PluginsSdkResolver));

            // A static constructor runs once per AppDomain, so the handler is added only once.
            AppDomain.CurrentDomain.AssemblyResolve += ResolvePluginsSdk;

            // The three SDK assemblies are the one that defines IPluginInitiator, the one that
            // defines ILicenseServerBase, and this library itself.
            var sdkBravaTiaAssembly = typeof(BravaTia.LicenseManager.Plugin.IPluginInitiator).Assembly;
            var sdkBravaTiaAssemblyInfo = AssemblyInfo.Parse(sdkBravaTiaAssembly.FullName);

            var sdkMitaRexAssembly = typeof(BravaTia.Shared.Public.ILicenseServerBase).Assembly;
            var sdkMitaRexAssemblyInfo = AssemblyInfo.Parse(sdkMitaRexAssembly.FullName);

            var sdkSeltaNoSharedAssembly = typeof(PluginsLoader<>).Assembly;
            var sdkSeltaNoSharedAssemblyInfo = AssemblyInfo.Parse(sdkSeltaNoSharedAssembly.FullName);

            SdkAssemblies = new ReadOnlyDictionary<AssemblyInfo, Assembly>(
                new Dictionary<AssemblyInfo, Assembly>(new SdkVersionCompatibilityComparer())
                {
                    { sdkBravaTiaAssemblyInfo, sdkBravaTiaAssembly },
                    { sdkMitaRexAssemblyInfo, sdkMitaRexAssembly },
                    { sdkSeltaNoSharedAssemblyInfo, sdkSeltaNoSharedAssembly },
                });

            SdkAssemblyInfos = new ReadOnlyDictionary<string, AssemblyInfo>(
                new Dictionary<string, AssemblyInfo>()
                {
                    { sdkBravaTiaAssemblyInfo.Name, sdkBravaTiaAssemblyInfo },
                    { sdkMitaRexAssemblyInfo.Name, sdkMitaRexAssemblyInfo },
                    { sdkSeltaNoSharedAssemblyInfo.Name, sdkSeltaNoSharedAssemblyInfo },
                });
        }

        public static void Initialize() { }

        public static string CurrentSdkVersionPrintString()
        {
            var stringBuilder = new StringBuilder("Installed Sdk version:");
            foreach (var assemblyInfo in SdkAssemblies.Keys)
            {
                stringBuilder.AppendLine();
                stringBuilder.Append(assemblyInfo.ToString());
            }
            
            return stringBuilder.ToString();
        }

        private static Assembly ResolvePluginsSdk(object sender, ResolveEventArgs args)
        {
            var requestedAssembly = AssemblyInfo.Parse(args.Name);

            // Names outside the SDK set return null, which leaves resolution to other handlers or
            // the default failure.
            if (!SdkAssemblyInfos.TryGetValue(requestedAssembly.Name, out AssemblyInfo agentAssembly))
                return null;

            if (SdkAssemblies.TryGetValue(requestedAssembly, out Assembly resolvedAssembly))
                return resolvedAssembly;

            Logger.Error($"There was a try to load Sdk version {requestedAssembly} that is incompatible with the current installed version {agentAssembly}");

            return null;
        }

        internal sealed class AssemblyInfo
        {
            private static readonly Regex FullNameParser = new Regex(@"([^\s,]+)\s*\,\s*Version\s*=\s*([^,]+)",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

            public AssemblyInfo(string name, Version version)
            {
                if (name == null)
                    throw new ArgumentNullException(nameof(name));
                if (version == null)
                    throw new ArgumentNullException(nameof(version));

                Name = name;
                Version = version;
            }

            public string Name { get; }
            public Version Version { get; }

            public static AssemblyInfo Parse(string assemblyFullName)
            {
                if (assemblyFullName == null)
                    throw new ArgumentNullException(nameof(assemblyFullName));

                var match = FullNameParser.Match(assemblyFullName);
                if (!match.Success)
                    throw new ArgumentException("Can't extract assembly info from " + assemblyFullName);

                var name = match.Groups[1].Value;
                var versionStr = match.Groups[2].Value;

                if (!Version.TryParse(versionStr, out Version version))
                    throw new ArgumentException("Can't parse assembly version from string " + versionStr);

                return new AssemblyInfo(name, version);
            }

            public override string ToString()
            {
                return $"{Name} - {Version}";
            }
        }

        internal sealed class SdkVersionCompatibilityComparer : IEqualityComparer<AssemblyInfo>
        {
            /// <summary>
            /// A null on either side never compares equal, even when both sides are null.
            /// </summary>
            public bool Equals(AssemblyInfo first, AssemblyInfo second)
            {
                if (first == null || second == null)
                    return false;

                var firstVersion = first.Version;
                var secondVersion = second.Version;
                return first.Name == second.Name &&
                       firstVersion.Major == secondVersion.Major &&
                       firstVersion.Minor == secondVersion.Minor;
            }

            public int GetHashCode(AssemblyInfo info)
            {
                var version = info?.Version;
                return info != null
                    ? info.Name.GetHashCode() ^
                      version.Major.GetHashCode() ^
                      version.Minor.GetHashCode()
                    : -1;
            }
        }
    }
}
