/*
 * Request context for SendCustomerData: customer contact details and product info on top of the
 * analytics and server data of its base. The two constructors differ only in whether ServerInfo is
 * passed in or left to the base constructor.
 */
using OnlineLicenseGeneratorConsumer.DataParameters;


namespace OnlineLicenseGeneratorConsumer.RequestDataContexts
{
    public class CustomerRequestDataContext : GoogleAnalyticsRequestDataContext
    {
        public CustomerRequestDataContext(CustomerInfo customerInfo, ProductInfo productInfo, GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(googleAnalyticsInfo)
        {
            CustomerInfo = customerInfo;
            ProductInfo = productInfo;
        }

        public CustomerRequestDataContext(CustomerInfo customerInfo, ProductInfo productInfo, ServerInfo serverInfo, GoogleAnalyticsInfo googleAnalyticsInfo)
            : base(serverInfo, googleAnalyticsInfo)
        {
            CustomerInfo = customerInfo;
            ProductInfo = productInfo;
        }

        public CustomerInfo CustomerInfo { get; }
        public ProductInfo ProductInfo { get; }
    }
}
