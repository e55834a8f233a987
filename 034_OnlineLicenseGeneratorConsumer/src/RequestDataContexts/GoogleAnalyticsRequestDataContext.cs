/*
 * Request context carrying one analytics event; the ServerInfo overload hands the server details
 * to the base context, while the other calls the base's parameterless constructor.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class GoogleAnalyticsRequestDataContext : BaseRequestDataContext
    {
        public GoogleAnalyticsRequestDataContext(GoogleAnalyticsInfo googleAnalyticsInfo)
        {
            GoogleAnalyticsInfo = googleAnalyticsInfo;
        }
        public GoogleAnalyticsRequestDataContext(ServerInfo serverInfo, GoogleAnalyticsInfo googleAnalyticsInfo) : base(serverInfo)
        {
            GoogleAnalyticsInfo = googleAnalyticsInfo;
        }

        public GoogleAnalyticsInfo GoogleAnalyticsInfo { get; }
    }
}
