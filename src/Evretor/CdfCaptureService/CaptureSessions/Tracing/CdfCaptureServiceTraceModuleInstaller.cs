/*
 * Registers the service's trace module at install time by creating an empty HKLM subkey named
 * after the module under ModulesKey, and removes that key with its subtree on uninstall and on
 * rollback. The module name comes from ComponentInstaller.ServiceName. Each override calls the
 * base installer before touching the registry.
 */
using System.Collections;
using System.Configuration.Install;
using Microsoft.Win32;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Evretor.CdfCapture.Service.CaptureSessions.Tracing
{
    /// <summary>
    /// Registers the service's trace module as a subkey of HKLM\SYSTEM\CurrentControlSet\Control\Obrotro\Tracing\Modules.
    /// </summary>
    internal class CdfCaptureServiceTraceModuleInstaller : Installer
    {
        private const string ModulesKey = @"SYSTEM\CurrentControlSet\Control\Obrotro\Tracing\Modules";
        private readonly TraceModule _traceModule = new TraceModule(ComponentInstaller.ServiceName);

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            Context.LogMessage("Registering trace module " + _traceModule.Name + "...");
            // CreateSubKey opens the key if it already exists; only the key's existence matters,
            // so the handle is disposed at once.
            Registry.LocalMachine.CreateSubKey(ModulesKey + "\\" + _traceModule.Name)?.Dispose();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            Unregister();
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
            Unregister();
        }

        private void Unregister()
        {
            Context.LogMessage("Removing trace module " + _traceModule.Name + "...");
            // false makes a missing key no error, so a rollback before the key was created does
            // not throw.
            Registry.LocalMachine.DeleteSubKeyTree(ModulesKey + "\\" + _traceModule.Name, false);
        }
    }
}
