/*
 * Self-hosts one WCF service per subclass. Each subclass supplies the implementation type,
 * contract name, port and HTTPS flag, and Start builds a ServiceHost at
 * http(s)://localhost:port/TypeName. The endpoint gets a web HTTP binding or a basic SOAP binding,
 * as WebHttp chooses. Stop closes what Start opened. The static ACL flag is shared by all services
 * and reread from customer "none" on each Start.
 */
using log4net;
using BravaTia.Server.Logic;
using BravaTia.Server.Utils;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;

namespace BravaTia.Server.Services
{
    /// <summary>
    /// Self-hosts ServiceType under its contract on ServicePort: a web HTTP endpoint (the
    /// implementations read WebOperationContext) at http(s)://host:port/ServiceTypeName.
    /// </summary>
    internal abstract class ServiceBase
    {
        protected static readonly ILog _logger = LogManager.GetLogger(typeof(ServiceBase));
        /// <summary>
        /// Static, so every service reads the same value, and any Start or RefreshUseAcl call
        /// overwrites it for all of them.
        /// </summary>
        protected static bool _useACL;
        private ServiceHost _host;

        protected abstract Type ServiceType { get; }
        protected abstract string ImplementedContractName { get; }
        protected abstract string ServicePort { get; }
        protected abstract bool PortSecured { get; }
        protected virtual bool RequireWindowsAuthentication => false;
        protected virtual ConcurrencyMode ServiceConcurrencyMode => ConcurrencyMode.Multiple;
        protected virtual bool WebHttp => true;

        public static bool UseACL => _useACL;
        public static bool IsLightVersion => ServerTools.IsLightVersion();
        public static bool IsLiveMonitoringVersion => ServerTools.IsLiveMonitoringVersion();

        public static void RefreshUseAcl()
        {
            _useACL = CustomerMapper.Map["none"].Config.GetBool(ConfigService.UseAcl);
        }

        public virtual void Start()
        {
            try
            {
                RefreshUseAcl();
                var address = new Uri($"{(PortSecured ? "https" : "http")}://localhost:{ServicePort}/{ServiceType.Name}");
                _host = new ServiceHost(ServiceType, address);
                // The attribute found is the one ServiceHost puts in its description; it must be
                // changed before Open, after which the description is fixed.
                _host.Description.Behaviors.Find<ServiceBehaviorAttribute>().ConcurrencyMode = ServiceConcurrencyMode;
                // The empty relative address puts the endpoint at the base address itself.
                var endpoint = _host.AddServiceEndpoint(ImplementedContractName, WebHttp ? CreateWebBinding() : CreateSoapBinding(), "");
                if (WebHttp)
                {
                    // The behavior maps the web contract's verbs and URI templates; HelpEnabled
                    // adds a generated help page under /help.
                    endpoint.Behaviors.Add(new WebHttpBehavior { HelpEnabled = true });
                }
                _host.Open();
                _logger.InfoFormat("{0} listens on {1}", ServiceType.Name, address);
            }
            catch (Exception ex)
            {
                // Failures are only logged, so the caller of Start cannot tell whether the service
                // is listening.
                _logger.Error($"{GetType().Name}.Start()", ex);
            }
        }

        internal virtual void Stop()
        {
            try
            {
                // The null check covers a Start that failed before the host was created.
                _host?.Close();
            }
            catch (Exception ex)
            {
                _logger.Error($"{GetType().Name}.Stop()", ex);
                // Abort tears the host down at once, without the graceful shutdown that Close
                // attempted.
                _host.Abort();
            }
        }

        private Binding CreateWebBinding()
        {
            // Transport (HTTPS) when PortSecured, otherwise TransportCredentialOnly (plain HTTP
            // carrying Windows credentials) when Windows authentication is required, otherwise
            // None.
            var binding = new WebHttpBinding(PortSecured ? WebHttpSecurityMode.Transport : RequireWindowsAuthentication ? WebHttpSecurityMode.TransportCredentialOnly : WebHttpSecurityMode.None);
            if (RequireWindowsAuthentication)
            {
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
            }
            // Size limits and reader quotas are raised to their maximums so large messages are not
            // rejected by the default limits.
            binding.MaxReceivedMessageSize = binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        private Binding CreateSoapBinding()
        {
            // The same security choice and limits as the web binding, for SOAP clients.
            var binding = new BasicHttpBinding(PortSecured ? BasicHttpSecurityMode.Transport : RequireWindowsAuthentication ? BasicHttpSecurityMode.TransportCredentialOnly : BasicHttpSecurityMode.None);
            if (RequireWindowsAuthentication)
            {
                binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
            }
            binding.MaxReceivedMessageSize = binding.MaxBufferSize = int.MaxValue;
            binding.ReaderQuotas = XmlDictionaryReaderQuotas.Max;
            return binding;
        }

        /// <summary>
        /// The caller's address as the transport saw it; empty outside a call.
        /// </summary>
        public static string GetClientIPAddress()
        {
            var context = OperationContext.Current;
            // OperationContext.Current is null outside a WCF call, and the remote endpoint
            // property may be absent, so both cases give an empty string.
            if (context == null || !context.IncomingMessageProperties.ContainsKey(RemoteEndpointMessageProperty.Name))
            {
                return string.Empty;
            }
            return ((RemoteEndpointMessageProperty)context.IncomingMessageProperties[RemoteEndpointMessageProperty.Name]).Address;
        }
    }
}
