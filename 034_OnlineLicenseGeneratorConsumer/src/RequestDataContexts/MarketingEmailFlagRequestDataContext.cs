/*
 * Request context for IsMarketingEmail; MasterId is sent as installerMasterId. Without a
 * ServerInfo argument the implicit base constructor reads the local machine's identity.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;


namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class MarketingEmailFlagRequestDataContext : BaseRequestDataContext
    {
        public MarketingEmailFlagRequestDataContext(string masterId)
        {
            MasterId = masterId;
        }

        public MarketingEmailFlagRequestDataContext(string masterId, ServerInfo serverInfo) : base(serverInfo)
        {
            MasterId = masterId;
        }

        public string MasterId { get; private set; }
    }
}
