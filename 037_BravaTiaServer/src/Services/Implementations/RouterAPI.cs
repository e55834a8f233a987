/*
 * Serves the router operations by logging each call and handing the message straight to a
 * RouterRequestProcessor obtained in the constructor. These methods do not go through
 * PerformRequest, so no session or licensing analysis runs here. Each response, or nothing for the
 * void reports, comes directly from the processor.
 */
using log4net;
using BravaTia.Server.Logic.Router;
using BravaTia.Server.Services.DataContracts.Router;
using BravaTia.Server.Services.OperationContracts;
using System;

namespace BravaTia.Server.Services.Implementations
{
    public class RouterAPI : BaseAPI, IRouterAPI
    {
        private static ILog _logger = LogManager.GetLogger(typeof(RouterAPI));
        /// <summary>
        /// Counts Test calls made on this instance only.
        /// </summary>
        private int _numberOfCallInInstance;
        private RouterRequestProcessor _routerRequestProcessor;

        public RouterAPI()
        {
            _logger.Info($"Creating a new RouterAPI instance");
            // All of this instance's router calls use this one processor reference.
            _routerRequestProcessor = RouterRequestProcessor.GetInstance();
        }

        public RouterHandshakeResponse RouterHandshake(RouterHandshakeMessage handshakeMessage)
        {
            _logger.Info("RouterHandshake request");
            RouterHandshakeResponse response = new RouterHandshakeResponse();

            response = _routerRequestProcessor.RouterHandshake(handshakeMessage);

            return response;
        }

        public RouterKeepAliveResponse RouterKeepAlive(RouterKeepAliveMessage keepAliveMessage)
        {
            _logger.Info("RouterKeepAlive request");
            RouterKeepAliveResponse response = new RouterKeepAliveResponse();

            response = _routerRequestProcessor.RouterKeepAlive(keepAliveMessage);

            return response;
        }

        public void RouterRoutingMapStatus(RoutingMapStatusMessage routingMapStatusMessage)
        {
            _logger.Info("RouterRoutingMapStatus request");

            _routerRequestProcessor.RouterRoutingMapStatus(routingMapStatusMessage);
        }

        public void RouterReportActivityLog(RouterActivityLogMessage activityLogMessage)
        {
            _logger.Info("RouterReportActivityLog request");

            _routerRequestProcessor.ProcessRouterActivityLog(activityLogMessage);
        }

        public void RouterReportStatistics(RouterStatisticsMessage statisticsMessage)
        {
            _logger.Info("RouterReportStatistics request");

            _routerRequestProcessor.RouterReportStatistics(statisticsMessage);
        }

        /// <summary>
        /// Prints the per-instance call count, the managed thread id and the time to the console,
        /// blocks the thread for five seconds, then echoes the client name. This makes instance and
        /// thread assignment visible across overlapping calls.
        /// </summary>
        public string Test(string client)
        {
            _numberOfCallInInstance++;
            Console.WriteLine($"Client name :{client} Instance:{_numberOfCallInInstance.ToString()} Thread:{System.Threading.Thread.CurrentThread.ManagedThreadId.ToString()} Time:{DateTime.Now.ToString()}\n\n");
            System.Threading.Thread.Sleep(5000);
            return client;
        }
    }
}
