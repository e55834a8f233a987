/*
 * The reply of the subscriptions request in LicenseService.GetSubscriptions. It holds the
 * Subscription list that goes through to the output.
 */
using BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.Entities;
using System.Collections.Generic;

namespace BravaTia.LicenseManager.Plugin.AutodeskCloud.JSON.ResponseMessages
{
    public class SubscriptionsResponse
    {
        public List<Subscription> subscriptions { get; set; }
    }
}
