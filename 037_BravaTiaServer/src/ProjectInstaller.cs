/*
 * Registers the server as a Windows service through the installer framework. The constructor
 * builds a LocalSystem process installer and a service installer with delayed automatic start, and
 * adds dependencies on any installed Firebird services. Install and Uninstall first let a
 * "servicename" install parameter rename the service, and Uninstall goes ahead only if a service
 * by that name exists. After the install is committed, the sc tool sets the service's failure
 * recovery actions, and a non-zero exit code becomes an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.ServiceProcess;

namespace BravaTia.Server
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Install, uninstall and recovery setup all use this field, so a name changed by
        /// RetrieveServiceName is the one all three act on.
        /// </summary>
        private ServiceInstaller installer;

        public ProjectInstaller()
        {
            InitializeComponent();
            InitInstaller();
        }

        /// <summary>
        /// Recovery options are set only after commit, so the sc call targets a service that has
        /// already been registered.
        /// </summary>
        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);
            SetRecoveryOptions();
        }

        private void InitInstaller()
        {
            try
            {
                using (ServiceProcessInstaller procInstaller = new ServiceProcessInstaller())
                {
                    procInstaller.Account = ServiceAccount.LocalSystem;
                    // The LocalSystem account takes no credentials, so both are cleared.
                    procInstaller.Username = null;
                    procInstaller.Password = null;
                    installer = new ServiceInstaller();
                    installer.DisplayName = "BravaTia Server";
                    installer.Description = "BravaTia © - Software Usage Monitoring & Management";
                    installer.StartType = ServiceStartMode.Automatic;
                    installer.ServiceName = "SeltaNo";

                    installer.DelayedAutoStart = true;

                    // Add Dependency on Firebird
                    var list = FindFirbirdDependency();
                    // An empty list, when no Firebird service is present or the lookup failed,
                    // leaves the service with no dependencies.
                    if (list != null && list.Count > 0)
                    {
                        installer.ServicesDependedOn = list.ToArray();
                    }

                    Installers.Add(procInstaller);
                    Installers.Add(installer);
                }
            }
            catch
            {
            }
        }

        private void SetRecoveryOptions()
        {
            int exitCode;
            using (var process = new Process())
            {
                var startInfo = process.StartInfo;
                startInfo.FileName = "sc";
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Restart delays in milliseconds:
                // 2min, 2min, 10min
                // On Fail: A Service is restarted if it fails. 
                // The counter that indicates when failures are no longer counted is incremented by one each day 
                // that passes without any failures. If the counter reaches the value in ResetPeriod, the failures 
                // are no longer counted and the Service recovery process begins again.
                // Sc reset= Value is in Seconds.
                var serviceName = (installer.ServiceName ?? string.Empty).Replace("\"", "\\\"");
                // Quotes in the name are escaped first, so the name stays a single quoted
                // argument: a"b becomes a\"b.
                startInfo.Arguments = $"failure \"{serviceName}\" reset= 86400 actions= restart/120000/restart/120000/restart/600000";

                process.StartInfo = startInfo;
                process.Start();
                // Waits until sc finishes so that its exit code can be checked below.
                process.WaitForExit();
                exitCode = process.ExitCode;
            }

            if (exitCode != 0)
            {
                // Throwing here makes the commit step of the installation report the failure.
                throw new InvalidOperationException($"sc failure setting process exited with code {exitCode}");
            }

        }

        private List<string> FindFirbirdDependency()
        {
            List<string> serviceList = new List<string>();
            try
            {
                // If enumerating services fails, the names collected so far are returned, possibly
                // none.
                ServiceController[] services = ServiceController.GetServices();
                for (int cnt = 0; cnt < services.Length; cnt++)
                {
                    // The prefix match is case-sensitive, so a service named
                    // FirebirdServerDefaultInstance is picked up, but one starting with lowercase
                    // "firebirdserver" is not.
                    if (services[cnt].ServiceName.StartsWith("FirebirdServer"))
                    {
                        serviceList.Add(services[cnt].ServiceName);
                    }
                }
            }
            catch
            {
            }
            return serviceList;
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // Must run before base.Install so that the service is registered under the overridden
            // name.
            RetrieveServiceName();
            base.Install(stateSaver);
        }
        public override void Uninstall(IDictionary savedState)
        {
            RetrieveServiceName();
            // Skips base.Uninstall when no service with this name exists, so removing an absent
            // service is not attempted.
            if (IsServiceInstalled(installer.ServiceName))
            {
                base.Uninstall(savedState);
            }
        }

        private static bool IsServiceInstalled(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services)
            {
                // Names are compared exactly, with case significant.
                if (service.ServiceName == serviceName)
                {
                    return true;
                }
            }
            return false;
        }

        private void RetrieveServiceName()
        {
            string sn = Context.Parameters["servicename"];
            if (!string.IsNullOrEmpty(sn))
            {
                // The display name is replaced as well. Without the parameter, the defaults set in
                // InitInstaller remain.
                installer.ServiceName = sn;
                installer.DisplayName = sn;
            }
        }
    }
}
