using System;
using System.ServiceProcess;
using log4net;
using System.Windows.Forms;

namespace BravaTia.Server
{
    static class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Program));

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // "/debug" as the first argument runs the service in the console; Application.Run
            // blocks until the message loop exits, after which the service is stopped.
            if (args.Length > 0 && "/debug" == args[0].ToLower())
            {
                BravaTia_Services service = new BravaTia_Services();
                service.Start(args);
                Application.Run();
                service.StopConsole();
            } else
            {
                // When running as a regular service, use the below:
                BravaTia_Services service = new BravaTia_Services();
                ServiceBase.Run(new ServiceBase[] { service });
            }
        }
    }
}
