/*
 * Serves two subscription operations through BaseAPI's pipeline, each with a fixed message type.
 * Because no extra parameter types are listed, each handler receives only the analyzer.
 */
using System;
using BravaTia.Server.Services.OperationContracts;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.Implementations;
using BravaTia.Shared.Enums;
using log4net;

namespace BravaTia.Server.Services.Implementations
{
    public class SubscriptionAPI : BaseAPI, ISubscriptionAPI
    {
        private static ILog _logger = LogManager.GetLogger(typeof(SubscriptionAPI));

        public BaseResponse SubscriptionLicenseChanged(BaseRequest request)
        {
            Func<SoapAnalyzer, BaseResponse> func = (a) =>
            {
                return RequestProcessor.ProcessSubscriptionLicenseChanged(a);
            };
            // SUBSCRIPTION_LICENSE_CHANGED is one of three message types AnalyzeRequest lets
            // through without a licensing check, so this call still runs when the license blocks
            // other operations; the session check still applies.
            return PerformRequest<BaseRequest, BaseResponse>(request, MessageTypes.SUBSCRIPTION_LICENSE_CHANGED, func);
        }

        public BravaTia.Server.Services.DataContracts.Subscription.SubscriptionUtilizationResponse GetSubscriptionUtilization(BaseRequest request)
        {
            Func<SoapAnalyzer, BravaTia.Server.Services.DataContracts.Subscription.SubscriptionUtilizationResponse> func = (a) =>
            {
                return RequestProcessor.ProcessGetSubscriptionUtilization(a);
            };
            return PerformRequest<BaseRequest, BravaTia.Server.Services.DataContracts.Subscription.SubscriptionUtilizationResponse>(request, MessageTypes.SUBSCRIPTION_GET_UTILIZATION, func);
        }
    }
}
