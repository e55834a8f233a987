/*
 * Reads settings from the jalderen_config section of the application configuration file and turns
 * them into typed values. AppConfigJalderen and AppConfigMail expose each setting as a property
 * that calls one AppConfigUtils getter on every read. Values are therefore never cached, and a
 * missing or unparsable entry falls back to the default passed in.
 */
using System.Configuration;
using System.Collections.Specialized;

namespace SeltaNo.Shared.AppConfig
{
    public class AppConfigJalderen : IAppConfigJalderen
    {
        /// <summary>
        /// The fallback is 20 * 60 = 1200, in whatever unit the CleanupQueryTimeoutSec key is read
        /// in.
        /// </summary>
        public int CleanupQueryTimeout => AppConfigUtils.GetInt("CleanupQueryTimeoutSec", 20 * 60);
        public int DeleteChunkSize => AppConfigUtils.GetInt("DeleteChunkSize", 1000);
    }

    public static class AppConfigUtils
    {
        /// <summary>
        /// The section is looked up again on every access. If it is absent or is not a
        /// NameValueCollection, this is null and every getter returns its default.
        /// </summary>
        private static NameValueCollection Key => ConfigurationManager.GetSection("jalderen_config") as NameValueCollection;

        public static string GetString(string name, string defaultValue = "")
        {
            
            if (string.IsNullOrEmpty(Key?[name]))
            {
                return defaultValue;
            }
            return (string)Key![name];
        }

        public static bool GetBool(string name, bool defaultValue = default)
        {
           
            if (!bool.TryParse(Key?[name], out bool result))
            {
                return defaultValue;
            }
            return result;
        }

        public static int GetInt(string name, int defaultValue)
        {
           
            if (!int.TryParse(Key?[name], out var result))
            {
                return defaultValue;
            }
            return result;
        }

        public static T GetEnum<T>(string name, T defaultValue) where T : struct
        {
           
            // This goes through GetString, so a missing value becomes an empty string, which
            // TryParse rejects. Name matching is case-sensitive, and numeric text such as "7"
            // parses even when no member has that value.
            if (!System.Enum.TryParse<T>(GetString(name), out T val))
            {
                return defaultValue;
            }
            return val;
        }
    }
}
