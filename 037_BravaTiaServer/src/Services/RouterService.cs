using BravaTia.Server.Logic;
using BravaTia.Server.Services.Implementations;
using System;

namespace BravaTia.Server.Services
{
    /// <summary>
    /// Hosts RouterAPI under IRouterAPI as SOAP (the contract's namespace is part of each SOAP
    /// action routers send), on router_service_port / router_port_secured of customer "none".
    /// </summary>
    internal class RouterService : ServiceBase
    {
        protected override Type ServiceType => typeof(RouterAPI);
        protected override string ImplementedContractName => "BravaTia.Server.Services.OperationContracts.IRouterAPI";
        protected override string ServicePort => CustomerMapper.Map["none"].Config.Get("router_service_port")?.Trim();
        protected override bool PortSecured => CustomerMapper.Map["none"].Config.GetBool("router_port_secured");
        protected override bool WebHttp => false;
    }
}
