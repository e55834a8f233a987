using System.ComponentModel;
using System.ServiceModel;
using BravaTia.Server.Services.DataContracts;
using BravaTia.Server.Services.DataContracts.Router;

namespace BravaTia.Server.Services.OperationContracts
{
    /// <summary>
    /// The namespace is part of every SOAP action and message name, so changing it breaks routers
    /// built against the current contract.
    /// </summary>
    [ServiceContract(Namespace = "BravaTia.Server.Services")]
    public interface IRouterAPI
    {
        /// <summary>
        /// Router ask to start communication with BravaTia server
        /// </summary>
        [OperationContract, Description("Router ask to start communication with BravaTia server")]
        RouterHandshakeResponse RouterHandshake(RouterHandshakeMessage handshakeMessage);

        /// <summary>
        /// Router sends periodic keep alive
        /// </summary>
        [OperationContract, Description("Router sends periodic keep alive")]
        RouterKeepAliveResponse RouterKeepAlive(RouterKeepAliveMessage keepAliveMessage);

        /// <summary>
        /// the status of the last apply of the routing map
        /// </summary>
        [OperationContract, Description("Send the status of the last apply of the routing map")]
        void RouterRoutingMapStatus(DataContracts.Router.RoutingMapStatusMessage routingMapStatusMessage);

        /// <summary>
        /// router sends activity logs 
        /// </summary>
        [OperationContract, Description("router sends activity logs ")]
        void RouterReportActivityLog(RouterActivityLogMessage activityLogMessage);

        /// <summary>
        /// router reports statistics 
        /// </summary>
        [OperationContract, Description("router reports statistics ")]
        void RouterReportStatistics(RouterStatisticsMessage statisticsMessage);

        /// <summary>
        /// Test method
        /// </summary>
        [OperationContract, Description("test method")]
        string Test(string client);
    }
}
