using BravaTia.Server.Logic;
using BravaTia.Server.Services.Implementations;
using System;

namespace BravaTia.Server.Services
{
    /// <summary>
    /// Hosts SubscriptionAPI under ISubscriptionAPI (SaaS only). No port of its own is configured,
    /// so it shares the admin API port (api_service_port / api_port_secured) under its own path.
    /// </summary>
    internal class SubscriptionService : ServiceBase
    {
        protected override Type ServiceType => typeof(SubscriptionAPI);
        protected override string ImplementedContractName => "BravaTia.Server.Services.OperationContracts.ISubscriptionAPI";
        protected override string ServicePort => CustomerMapper.Map["none"].Config.Get("api_service_port")?.Trim();
        protected override bool PortSecured => CustomerMapper.Map["none"].Config.GetBool("api_port_secured");
    }
}
