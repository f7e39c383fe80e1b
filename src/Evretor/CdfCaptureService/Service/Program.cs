/*
 * Runs CdfCaptureService under the service control manager when started with no arguments, and
 * otherwise acts as a console front end for it. Main attaches an assembly-resolve handler before
 * anything else. That handler retries failed loads without the requested version. Main then hands
 * off to MainWithAssemblyResolve, which parses arguments through ServiceCommandLine, picks a trace
 * provider and acts on the first matching flag: help, uninstall, install, flush, rotate,
 * apply-config, stop or run. Flush, rotate, apply-config and stop all use one handshake: take a
 * shared named mutex, send a numeric custom command, then wait on a shared named event before
 * releasing the mutex. The run mode hosts the service in this process and drives the same commands
 * from keystrokes.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.ServiceProcess;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions;
using Obrotro.Evretor.CdfCapture.Service.CaptureSessions.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Utils;
using Obrotro.Evretor.Utils.Windows;

namespace Obrotro.Evretor.CdfCapture.Service
{
    /// <summary>
    /// <see cref="CdfCaptureService"/>' application entry point.
    /// </summary>
    static class Program
    {
        #region Private Fields

        /// <summary>
        /// Set once in MainWithAssemblyResolve. It is true when at least one argument was given,
        /// which selects console handling. It is false when the process should go straight to
        /// ServiceBase.Run as a service.
        /// </summary>
        private static bool s_userInteractive;

        #endregion


        #region Private Methods

        /// <summary>
        /// Registers the resolve handler first and does the real work in a separate method. That
        /// way the handler is already attached when the JIT compiles MainWithAssemblyResolve and
        /// loads the assemblies that method references.
        /// </summary>
        static int Main(string[] args)
        {
            AppDomain.CurrentDomain.AssemblyResolve += AppDomain_AssemblyResolve;
            return MainWithAssemblyResolve(args);
        }
        
        /// <summary>
        /// Per-thread re-entrancy guard for AppDomain_AssemblyResolve. Assembly.Load inside the
        /// handler can raise AssemblyResolve again on the same thread, and while this flag is set
        /// those nested requests return null at once instead of recursing. ThreadStatic keeps one
        /// thread's guard from affecting resolution on another thread.
        /// </summary>
        [ThreadStatic]
        static private bool inAppDomainAssemblyResolve = false;

        /// <summary>
        /// Returns the process exit code. Interactive runs return 0 on success and 1 when a command
        /// needs the service running but it is not. They return -1 on a caught error or when no
        /// handled flag was given, and the InstallUtil exit code when installing fails.
        /// </summary>
        private static int MainWithAssemblyResolve(string[] args)
        {
            // Must run before any of the flag reads below, since every ServiceCommandLine.Instance
            // property used later reflects these arguments.
            ServiceCommandLine.Instance.ProcessArgs(args);

            // Any argument, even one that sets no flag, counts as interactive; a service started
            // by the control manager receives none here.
            s_userInteractive = args.Length > 0;

            // Console output is chosen only when the debug or run flag is set, the session is
            // interactive and the no-console flag is absent. Every other case writes through the
            // CSV provider, including the installed service. For example, run together with the
            // no-console flag gets QueuedCsvProvider.
            TraceProviderFactory.ProviderType = (ServiceCommandLine.Instance.IsDebug ||
                                                 ServiceCommandLine.Instance.IsRun) &&
                                                s_userInteractive &&
                                                !ServiceCommandLine.Instance.NoConsole
                                                    ? typeof(QueuedConsoleProvider).Name
                                                    : typeof(QueuedCsvProvider).Name;

            // OR-ing adds TLS 1.2 to whatever protocols are already enabled rather than replacing
            // them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            if (s_userInteractive)
            {
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                Console.WriteLine(((AssemblyTitleAttribute)Attribute.GetCustomAttribute(typeof(Program).Assembly, 
                    typeof(AssemblyTitleAttribute))).Title + " [Version: {0}]", version.FileVersion);
                Console.WriteLine(((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(typeof(Program).Assembly, 
                    typeof(AssemblyCopyrightAttribute))).Copyright + Environment.NewLine);

                // Console commands log through the private log; the service path further down
                // switches to CDF logging instead.
                Log.UsePrivateLog();

                // Flags are tested in a fixed order and the first one found wins, so for example
                // help combined with install only prints the usage text.
                if (ServiceCommandLine.Instance.IsHelp)
                {
                    // The usage text comes from an embedded resource, so this name must match the
                    // resource's manifest name exactly, including its namespace prefix.
                    using (StreamReader sr = new StreamReader(
                        typeof(Program).Assembly.GetManifestResourceStream(@"Obrotro.Evretor.CdfCapture.Service.CommandLineUsage.txt")))
                    {
                        Log.Console.TraceInformation(sr.ReadToEnd());
                        return 0;
                    }
                }

                if (ServiceCommandLine.Instance.IsUninstall)
                {
                    // Uninstall service
                    try
                    {
                        // The service is stopped before InstallUtil runs. Any failure here is only
                        // logged, such as the service not being installed or the stop timing out,
                        // and the uninstall still goes ahead.
                        using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                        {
                            if (serviceController.Status != ServiceControllerStatus.Stopped)
                            {
                                using (EntryExitTracker tracker = Log.Default.TraceEntryExit("Stop service"))
                                {
                                    serviceController.Stop();
                                    // Waits at most 30 seconds; if the service has not stopped by
                                    // then, WaitForStatus throws a timeout exception, which the
                                    // catch below logs.
                                    serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                    }

                    // The InstallUtil result is not examined here, so the uninstall path returns 0
                    // whatever happens.
                    InstallUtilHelper.LaunchInstallUtil(typeof(Program).Assembly.Location,
                        InstallUtilHelper.BuildInstallUtilArgs("/u"), true, true, true);
                    return 0;
                }

                if (ServiceCommandLine.Instance.IsInstall)
                {
                    // A non-zero InstallUtil exit code is passed straight back as this process's
                    // exit code, and no start is attempted.
                    int installResult =
                        InstallUtilHelper.LaunchInstallUtil(typeof(Program).Assembly.Location,
                        InstallUtilHelper.BuildInstallUtilArgs("/i"), true, true, true);
                    if (installResult != 0)
                    {
                        return installResult;
                    }

                    try
                    {
                        // Starting the newly installed service is best effort. A start failure or
                        // the 30-second timeout is logged, and the method still returns
                        // installResult, which is 0 at this point.
                        using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                        {
                            serviceController.Start();
                            serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                    }

                    return installResult;
                }

                if (ServiceCommandLine.Instance.IsFlush)
                {
                    try
                    {
                        using (EntryExitTracker tracker = Log.Default.TraceEntryExit("Program.Main - Flush"))
                        {
                            using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                            {
                                // Custom commands can only be delivered to a running service, so
                                // any other status, including start or stop pending, ends with
                                // exit code 1.
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    Log.Console.TraceInformation("ERROR: The service is not running.");
                                    return 1;
                                }

                                try
                                {
                                    Log.Console.TraceInformation("Flushing...");

                                    // The named mutex lets only one custom command be outstanding
                                    // at a time across all clients, and the 100 is passed to
                                    // OpenOrCreate with the names and rights. The mutex is taken
                                    // before sending and released in finally, even if the command
                                    // or the wait throws. The event is waited on with no timeout,
                                    // so this block returns only once that event is signaled.
                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                // The command travels as an integer through the
                                                // control manager to the service's custom-command
                                                // handling. The event wait that follows ties
                                                // completion of this client call to the service
                                                // side.
                                                serviceController.ExecuteCommand((int)ServiceCommands.Flush);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    // Printed from finally, so "Done." appears even when opening
                                    // the handles, sending the command or waiting throws. That
                                    // exception then reaches the outer catch, which logs it and
                                    // returns -1.
                                    Log.Console.TraceInformation("Done.");
                                }
                            }
                        }
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                        return -1;
                    }
                }

                // Rotate repeats the flush sequence exactly, differing only in the message and the
                // ServiceCommands value sent.
                if (ServiceCommandLine.Instance.IsRotate)
                {
                    try
                    {
                        using (EntryExitTracker tracker = Log.Default.TraceEntryExit("Program.Main - Rotate"))
                        {
                            using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    Log.Console.TraceInformation("ERROR: The service is not running.");
                                    return 1;
                                }

                                try
                                {
                                    Log.Console.TraceInformation("Rotating...");

                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                serviceController.ExecuteCommand((int)ServiceCommands.Rotate);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }
                        }
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                        return -1;
                    }
                }

                // Apply-config uses the same check, mutex, command and event sequence as flush,
                // with the ApplyConfig command value.
                if (ServiceCommandLine.Instance.IsApplyConfig)
                {
                    try
                    {
                        using (EntryExitTracker tracker = Log.Default.TraceEntryExit("Program.Main - ApplyConfig"))
                        {
                            using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    Log.Console.TraceInformation("ERROR: The service is not running.");
                                    return 1;
                                }

                                try
                                {
                                    Log.Console.TraceInformation("Applying new configuration...");

                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                                        EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                serviceController.ExecuteCommand((int)ServiceCommands.ApplyConfig);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }
                        }
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                        return -1;
                    }
                }

                // Stop is sent as a custom command rather than through ServiceController.Stop, so
                // it goes through the same mutex and event handshake as the other commands.
                if (ServiceCommandLine.Instance.IsStop)
                {
                    try
                    {
                        using (EntryExitTracker tracker = Log.Default.TraceEntryExit("Program.Main - Stop"))
                        {
                            using (ServiceController serviceController = new ServiceController(ComponentInstaller.ServiceName))
                            {
                                if (serviceController.Status != ServiceControllerStatus.Running)
                                {
                                    Log.Console.TraceInformation("ERROR: The service is not running.");
                                    return 1;
                                }

                                try
                                {
                                    Log.Console.TraceInformation("Stopping...");

                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                serviceController.ExecuteCommand((int)ServiceCommands.Stop);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }
                        }
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                        return -1;
                    }
                }

                // Run hosts the service inside this console process. A normal return gives exit
                // code 0, while an exception that escapes Debug is logged and falls through to -1.
                if (ServiceCommandLine.Instance.IsRun)
                {
                    try
                    {
                        Debug(args);
                        return 0;
                    }
                    catch (Exception e)
                    {
                        Log.Default.TraceError(e.ToString());
                    }
                }

                // Reached when no handled flag was set, or after a failed run. The debug flag
                // alone lands here, because it only affects the trace provider choice.
                return -1;
            }

            // No arguments means a service start, so logging switches to CDF and ServiceBase.Run
            // blocks until the service stops.
            Log.UseCdf();

            // Start the service
            ServiceBase[] servicesToRun = new ServiceBase[] { new CdfCaptureService(Log.Default) };

            ServiceBase.Run(servicesToRun);
            return 0;
        }

        /// <summary>
        /// Points DebuggerSupport at a registry key under Software whose last segment is the
        /// service name, with Diagnostics as the subkey.
        /// </summary>
        public static void SetupDebuggerSupport()
        {
            DebuggerSupport.RegBasePath = @"Software\Obrotro\" + ComponentInstaller.ServiceName;
            DebuggerSupport.SubkeyName = "Diagnostics";
        }

        /// <summary>
        /// Runs the service in the foreground: it starts the service in-process, reads keys until
        /// Esc or S, sends the stop custom command, then calls ExecuteStop. tryStop is cleared when
        /// ExecuteStart or ExecuteStop throws, so the outer catch logs only failures from the key
        /// loop or the command handshakes.
        /// </summary>
        private static void Debug(string[] args)
        {
            bool tryStop = true;
            try
            {
                // Check for an existing instance of CdfCaptureService process.
                if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
                {
                    // The lookup counts every process with this executable's name, this one
                    // included, so a count above 1 means another copy is active. Debug then
                    // returns without starting, and Main reports 0.
                    Log.Default.TraceWarning("Already running.");
                    return;
                }

                // Disposed only after the finally below has called ExecuteStop.
                using (CdfCaptureService cdfCapture = new CdfCaptureService(Log.Default))
                {
                    try
                    {
                        try
                        {
                            // If start fails, tryStop is cleared and the exception rethrown. The
                            // enclosing finally still calls ExecuteStop before the exception
                            // leaves the using block.
                            cdfCapture.ExecuteStart(args);
                        }
                        catch
                        {
                            tryStop = false;
                            throw;
                        }

                        Log.Default.TraceInformation("Press the [Esc] key to exit...");
                        // Keys are read without echo. Esc and S both leave the loop and lead to
                        // the same stop sequence, and F, R and A run flush, rotate and
                        // apply-config and keep looping. Any other key is ignored.
                        for (; ; )
                        {
                            ConsoleKey key = Console.ReadKey(true).Key;
                            if (key == ConsoleKey.Escape)
                            {
                                break;
                            }

                            if (key == ConsoleKey.F)
                            {
                                try
                                {
                                    Log.Console.TraceInformation("Flushing...");

                                    // Same mutex-and-event handshake as the command-line path, but
                                    // the command goes straight to ExecuteCustomCommand on the
                                    // in-process instance rather than through the control manager.
                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                cdfCapture.ExecuteCustomCommand((int)ServiceCommands.Flush);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }

                            if (key == ConsoleKey.R)
                            {
                                try
                                {
                                    Log.Console.TraceInformation("Rotating...");

                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                cdfCapture.ExecuteCustomCommand((int)ServiceCommands.Rotate);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }

                            if (key == ConsoleKey.A)
                            {
                                try
                                {
                                    Log.Console.TraceInformation("ApplyConfig...");

                                    using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                            MutexRights.Modify | MutexRights.Synchronize, 100))
                                    {
                                        using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                                       EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                        {
                                            mutex.WaitOne();
                                            try
                                            {
                                                cdfCapture.ExecuteCustomCommand((int)ServiceCommands.ApplyConfig);
                                                ev.WaitOne();
                                            }
                                            finally { mutex.ReleaseMutex(); }
                                        }
                                    }
                                }
                                finally
                                {
                                    Log.Console.TraceInformation("Done.");
                                }
                            }

                            if (key == ConsoleKey.S)
                            {
                                break;
                            }
                        }

                        // Reached after Esc or S; the stop custom command is sent with the usual
                        // handshake before ExecuteStop runs in the finally below.
                        try
                        {
                            Log.Console.TraceInformation("Stopping...");

                            using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName,
                                                                    MutexRights.Modify | MutexRights.Synchronize, 100))
                            {
                                using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName,
                                                                           EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
                                {
                                    mutex.WaitOne();
                                    try
                                    {
                                        cdfCapture.ExecuteCustomCommand((int)ServiceCommands.Stop);
                                        ev.WaitOne();
                                    }
                                    finally { mutex.ReleaseMutex(); }
                                }
                            }
                        }
                        finally
                        {
                            Log.Console.TraceInformation("Done.");
                        }
                    }
                    finally
                    {
                        // Runs whether the loop ended normally or something above threw. A failure
                        // here clears tryStop and rethrows, and that exception replaces any
                        // exception already propagating.
                        try
                        {
                            cdfCapture.ExecuteStop();
                        }
                        catch
                        {
                            tryStop = false;
                            throw;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions raised while tryStop is still true are logged. Failures from
                // ExecuteStart or ExecuteStop arrive here with it false and are not logged.
                // Nothing is rethrown, so Debug always returns normally from this point.
                if (tryStop)
                {
                    Log.Default.TraceError("CdfCaptureService.Debug - Error: {0}", e);
                }
            }
        }

        /// <summary>
        /// Fallback binder for failed loads. It asks the runtime for the same assembly with the
        /// version removed, so any available version can answer. A different version is kept only
        /// when the app setting Diagnostics.IgnoreAssemblyVersions parses as true. Otherwise the
        /// exact name is loaded once more, and if that fails a FileLoadException naming both
        /// versions is thrown.
        /// </summary>
        static private Assembly AppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Satellite resource requests are declined here and left to the runtime's normal
            // fallback.
            if (args.Name.Contains(".resources, "))
            {
                // Ignore *.resources assemblies
                return null;
            }

            // A nested request raised by one of the Assembly.Load calls below. Declining it lets
            // that inner load fail, and the outer handler call deals with the outcome.
            if (inAppDomainAssemblyResolve)
            {
                return null;
            }

            // Parses the requested display name; a request without a version has nothing to relax,
            // so it is declined.
            AssemblyName assemblyIdentity = new AssemblyName(args.Name);
            if (assemblyIdentity.Version == null)
            {
                return null;
            }

            Version originalVersion = assemblyIdentity.Version;
            if (originalVersion != null)
            {
                assemblyIdentity.Version = null;
            }

            // Set around the load so any resolve event raised during it is declined by the check
            // above. The finally clears the flag even when Assembly.Load throws, and that
            // exception then leaves the handler.
            inAppDomainAssemblyResolve = true;
            Assembly loadedAssembly;
            try
            {
                loadedAssembly = Assembly.Load(assemblyIdentity);
            }
            finally
            {
                inAppDomainAssemblyResolve = false;
            }

            {
                AssemblyName loadedAssemblyIdentity = new AssemblyName(loadedAssembly.FullName);
                if (loadedAssemblyIdentity.Version != originalVersion)
                {
                    // Version mismatch
                    if (!bool.TryParse(ConfigurationManager.AppSettings["Diagnostics.IgnoreAssemblyVersions"], out bool ignore))
                    {
                        // A missing or unparsable setting counts as false, so by default a version
                        // mismatch is not accepted.
                        ignore = false;
                    }

                    if (!ignore)
                    {
                        try
                        {
                            inAppDomainAssemblyResolve = true;
                            try
                            {
                                // Retries with the original full name including its version.
                                // Success replaces the relaxed result with the exact version, and
                                // failure becomes the FileLoadException below with the loader
                                // error as its inner exception.
                                loadedAssembly = Assembly.Load(args.Name);
                            }
                            finally
                            {
                                inAppDomainAssemblyResolve = false;
                            }
                        }
                        catch (Exception ex)
                        {
                            throw new FileLoadException(
                                string.Format(CultureInfo.CurrentCulture, 
                                    "Version compiled against: {0}. Available version: {1}",
                                    originalVersion,
                                    loadedAssemblyIdentity.Version),
                                    ex);
                        }
                    }
                }
            }
            // Returns the relaxed-version assembly when its version matches or the setting allows
            // a mismatch, and otherwise the exact version found on the retry.
            return loadedAssembly;
        }

        #endregion
    }
}
