/*
 * Declares a WCF service contract whose two operations each take the shared BaseRequest and return
 * a response type.
 */
using BravaTia.Server.Services.DataContracts.Subscription;
using BravaTia.Server.Services.DataContracts;
using System.ServiceModel;

namespace BravaTia.Server.Services.OperationContracts
{
    [ServiceContract(Namespace = "BravaTia.Server.Services")]
    public interface ISubscriptionAPI
    {
        /// <summary>
        /// Answers with the generic BaseResponse, while the other operation returns a specialized
        /// type.
        /// </summary>
        [OperationContract]
        BaseResponse SubscriptionLicenseChanged(BaseRequest request);

        [OperationContract]
        SubscriptionUtilizationResponse GetSubscriptionUtilization(BaseRequest request);
    }
}
