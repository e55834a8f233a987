/*
 * Stops and starts a Windows service through ServiceController and finds that service by a name
 * held in application settings. GetBravaTiaService searches the local machine and may return null;
 * its result is meant to be passed to StopService or StartService. Both methods wait up to 60
 * seconds for the target state, swallow the timeout, and then check the status themselves. A
 * service that never reaches the state is therefore reported through the logger or the returned
 * text rather than an exception.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using log4net;
using SeltaNo.Shared.Properties;

namespace SeltaNo.Shared.ConfigurationUI
{
    public static class ServiceHelper
    {
        public static void StopService(ServiceController? controller, ILog? logger)
        {
            // Property pattern: true only when controller is non-null and the service is not
            // already Stopped, so a null controller or a stopped service is left untouched.
            if (controller is { Status: not ServiceControllerStatus.Stopped })
            {
                controller.Stop();
                try
                {
                    controller.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
                }
                catch (System.ServiceProcess.TimeoutException)
                {
                }
                // Because the timeout above is swallowed, this check is the only signal that the
                // service did not reach Stopped in time.
                if (controller.Status != ServiceControllerStatus.Stopped)
                {
                    logger.Error("ERROR - BravaTia Server could not stop");
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success or when the service is already running, and otherwise
        /// a message for the user. errorTitle is assigned on every path and stays empty unless
        /// something failed.
        /// </summary>
        public static string StartService(ServiceController? controller, out string errorTitle)
        {
            var text = string.Empty;
            if (controller != null)
            {
               
                if (controller.Status != ServiceControllerStatus.Running)
                {
                    text ="";
                  
                    controller.Start();
                    try
                    {
                        controller.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                    }
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        errorTitle = "Failed to start BravaTia";
                        text = "Failed to start BravaTia, Please start the service manually.";
                    }
                    else
                    {
                        errorTitle = string.Empty;
                        
                    }
                  
                }
                else
                {
                    errorTitle = string.Empty;
                }
            }
            else
            {
                // A null controller means the lookup found no service with the configured name.
                errorTitle = "BravaTia  server  can't be found";
                text = "We failed to find BravaTia Server on the local machine." + Environment.NewLine + "Please verify BravaTia server installed.";
            }
            return text;
        }

        public static ServiceController? GetBravaTiaService()
        {
          // string.Equals here is ordinal and case-sensitive, and FirstOrDefault gives null when
          // no service matches.
          return  ServiceController.GetServices(".").FirstOrDefault(serviceController => serviceController.ServiceName.Equals(Settings.Default.bravatia_service_name));
        }
    }


}
