using System;
using System.ServiceProcess;

namespace Server.Installer.Bootstrapper.Utilities
{
    /// <summary>
    /// Restarts a Windows service (the installed server, "SeltaNo") so that it reads new licence
    /// files. Errors are swallowed, as in CalnoTo: the wizard goes on either way.
    /// </summary>
    public static class ServiceUtility
    {
        public static void RestartService(string serviceName)
        {
            try
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(105));
                    }

                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(105));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
