/*
 * Runs as a Windows service: it wraps one BravaTia_Services instance in an array and hands it to
 * ServiceBase.Run, which blocks while the service control manager drives it.
 */
using System.Configuration.Install;
using System.ServiceProcess;
using System.Security.Principal;


namespace QuadeVex.BravaTia.Server
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
                ServiceBase[] ServicesToRun;

                ServicesToRun = new ServiceBase[] { new BravaTia_Services() };

                ServiceBase.Run(ServicesToRun);
                       
        }
    }
}
