/*
 * Entry point that hands one ULM_Services instance to the Windows service control manager, which
 * then runs it.
 */
using System.ServiceProcess;

namespace QuadeVex.ULM.Server
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] {new ULM_Services()};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
