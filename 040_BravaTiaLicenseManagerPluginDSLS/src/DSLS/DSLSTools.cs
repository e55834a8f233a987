/*
 * Splits a feature token at its hyphens into a feature name and an optional version, returning
 * null for null input and the whole token with no version if splitting throws.
 */
using System;

namespace BravaTia.LicenseManager.Plugin.DSLS.DSLS
{
    internal class DSLSTools
    {

        public static Tuple<string, string> GetFeatureAndVersion(string featureAndVersion)
        {
            if (featureAndVersion == null)
            {
                PluginLogger.Instance().Error("Null feature name. returning null");
                return null;
            }
            string version = null;
            string feature = featureAndVersion;
            try
            {
                // Only the first two parts are kept: "abc-1-2" gives feature "abc" and version
                // "1", while "abc" gives version null.
                var split = featureAndVersion.Split("-".ToCharArray());
                feature = split[0];
                if (split.Length > 1)
                {
                    version = split[1];
                }
            } catch (Exception e)
            {
                PluginLogger.Instance().Error(string.Format("Error splitting feature and version for: {0}", featureAndVersion), e);
            }
            
            return new Tuple<string, string>(feature, version);
        }
    }
}
