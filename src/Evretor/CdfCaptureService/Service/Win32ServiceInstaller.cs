/*
 * Wraps the service process installer so that any running instance of the service is stopped
 * before install or uninstall. On install, an existing registration is also deleted first, waiting
 * up to 60 seconds, so a reinstall does not fail.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using Obrotro.Evretor.Utils.Windows;
using static Obrotro.Evretor.Utils.Windows.Windows;

namespace Obrotro.Evretor.CdfCapture.Service
{
    internal class Win32ServiceInstaller : ServiceProcessInstaller
    {
        public string CommandLineArgs { get; set; }

        public override void Install(IDictionary stateSaver)
        {
            EnsureStopped(GetServiceInstaller().ServiceName);
            if (Services.Exists(GetServiceInstaller().ServiceName))
            {
                Services.DeleteService(GetServiceInstaller().ServiceName, TimeSpan.FromSeconds(60.0));
            }
            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            EnsureStopped(GetServiceInstaller().ServiceName);
            base.Uninstall(savedState);
        }

        /// <summary>
        /// The service name comes from the first ServiceInstaller among this installer's children,
        /// so one must be added before Install or Uninstall runs.
        /// </summary>
        private ServiceInstaller GetServiceInstaller()
        {
            foreach (object installer in Installers)
            {
                if (installer is ServiceInstaller result)
                {
                    return result;
                }
            }
            throw new InvalidOperationException("Cannot find service installer.");
        }

        /// <summary>
        /// Waits up to 30 seconds for the service to stop; a failure is only logged, and the
        /// install or uninstall continues.
        /// </summary>
        private void EnsureStopped(string serviceName)
        {
            if (Services.Exists(serviceName) && Services.GetServiceStatus(serviceName) != ServiceControllerStatus.Stopped)
            {
                Context.LogMessage("");
                Context.LogMessage("Stopping service...");
                try
                {
                    Services.StopService(serviceName, TimeSpan.FromSeconds(30.0));
                    Context.LogMessage("Service stopped.");
                }
                catch (Exception ex)
                {
                    Context.LogMessage(ex.ToString());
                }
            }
        }
    }
}
