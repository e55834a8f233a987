/*
 * Adds the current product version to an analytics request context; IsServerNewerVersionExist
 * sends it as the version field. Without a ServerInfo argument, server identity is left to the
 * base constructor.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class CheckNewerVersionRequestDataContext : GoogleAnalyticsRequestDataContext
    {
        public CheckNewerVersionRequestDataContext(string currentVersion, GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(googleAnalyticsInfo)
        {
            Version = currentVersion;
        }

        public CheckNewerVersionRequestDataContext(string currentVersion, ServerInfo serverInfo, GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(serverInfo, googleAnalyticsInfo)
        {
            Version = currentVersion;
        }

        public string Version { get; private set; }
    }
}
