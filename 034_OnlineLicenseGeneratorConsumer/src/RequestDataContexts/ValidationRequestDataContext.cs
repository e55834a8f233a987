/*
 * Request context for validation: a validation code and installation plan alongside the inherited
 * analytics event, and, through the second constructor only, server details passed to the base.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;

namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class ValidationRequestDataContext : GoogleAnalyticsRequestDataContext
    {
        public ValidationRequestDataContext(ValidationInfo validationInfo, GoogleAnalyticsInfo googleAnalyticsInfo) : base(googleAnalyticsInfo)
        {
            ValidationInfo = validationInfo;
        }
        public ValidationRequestDataContext(ValidationInfo validationInfo, ServerInfo serverInfo, GoogleAnalyticsInfo googleAnalyticsInfo) : base(serverInfo, googleAnalyticsInfo)
        {
            ValidationInfo = validationInfo;
        }

        public ValidationInfo ValidationInfo { get; }
    }
}
