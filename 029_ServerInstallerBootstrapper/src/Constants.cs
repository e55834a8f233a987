/*
 * Gathers the string constants the bootstrapper shares: characters listed as not allowed, names of
 * bundle variables, progress and planning texts, and a legacy product name. Nested static classes
 * group them by use, so callers write names such as Constants.BundleVariables.InstallDirectory.
 * Every member is const, so its value is compiled into each caller.
 */
using System.Security.Policy;
using Microsoft.Deployment.WindowsInstaller;

namespace Server.Installer.Bootstrapper
{
    public static class Constants
    {
        /// <summary>
        /// Each character in the literal counts on its own, and the escaped \\ is a single
        /// backslash, so both forward and back slashes are listed.
        /// </summary>
        public const string NotAllowedCharacters = "~`@#$%^&*()[]{}*<>\\/|?";

        public static class BundleVariables
        {
            public const string InstallDirectory = "InstallFolder";
            public const string PreviousInstallDirectory = "PreviousInstallFolder";
            /// <summary>
            /// The Wix-prefixed names here are built-in variables of the WiX Burn engine.
            /// </summary>
            public const string BundleName = "WixBundleName";
            public const string BundleTag = "WixBundleTag";
            public const string BundleVersion = "WixBundleVersion";
            public const string LogBundleVariable = "WixBundleLog";
            /// <summary>
            /// A package id is appended to these prefixes to form Burn's per-package log and
            /// rollback log path variables.
            /// </summary>
            public const string LogVariablePrefix = "WixBundleLog_";
            public const string RollbackLogVariablePrefix = "WixBundleRollbackLog_";
            public const string ResumeAfterReboot = "ResumeAfterReboot";
            public const string UpgradeDetected = "WIX_UPGRADE_DETECTED";
            public const string InstallationPlan = "InstallationPlanType";
            public const string SaasUrl = "SaasUrl";
            public const string ServiceAccountName = "ServiceAccountName";
            public const string ServiceAccountPassword = "ServiceAccountPassword";
        }

        public static class Messages
        {
            public const string InstallMessage = "Please wait while the Setup installs application.";
            public const string UninstallMessage = "Please wait while the Setup removes application.";
            public const string RollbackInstallMessage = "Please wait while the Setup rollbacks installation.";
            public const string RollbackUninstallMessage = "Please wait while the Setup rollbacks uninstallation.";
            public const string PlanningInstallation = "Planning installation...";
            public const string PlanningUninstallation = "Planning uninstallation...";
        }

        public static class Products
        {
            public const string LegacyProductName = "BravaTia Server";
        }
    }
}
