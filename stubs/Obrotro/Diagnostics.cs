// Stand-in for Obrotro's diagnostics library (Obrotro.Diagnostics): only the members that CdfCaptureService calls.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Obrotro.Diagnostics.Tracing;

namespace Obrotro.Diagnostics
{
    /// <summary>
    /// The process's trace modules.
    /// </summary>
    public static class Log
    {
        private static readonly Lazy<TraceModule> s_default = new Lazy<TraceModule>(() =>
            new TraceModule(Assembly.GetEntryAssembly()?.GetName().Name ?? AppDomain.CurrentDomain.FriendlyName));

        /// <summary>
        /// The process's own trace module, named after the entry assembly. Its provider is made by <see cref="TraceProviderFactory"/> on first use.
        /// </summary>
        public static TraceModule Default => s_default.Value;

        /// <summary>
        /// Always writes to the console.
        /// </summary>
        public static TraceModule Console { get; } = new TraceModule("Console", new ConsoleProvider());

        /// <summary>
        /// <see cref="Default"/>'s traces go to its own <see cref="TraceModule.TraceProvider"/>.
        /// </summary>
        public static void UsePrivateLog() => Default.UsesCdf = false;

        /// <summary>
        /// <see cref="Default"/>'s traces go to CDF, where the sessions that enabled it capture them.
        /// </summary>
        public static void UseCdf() => Default.UsesCdf = true;

        public static void FlushPrivateLog() => Default.TraceProvider?.Flush();
    }

    /// <summary>
    /// Traces an exit (with the time taken in place of "{Elapsed}") when disposed.
    /// </summary>
    public sealed class EntryExitTracker : IDisposable
    {
        private readonly TraceModule _module;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
        private string _exit;

        internal EntryExitTracker(TraceModule module, string entry, string exit)
        {
            _module = module;
            _exit = exit;
            if (entry != null)
            {
                module.TraceInformation(entry);
            }
        }

        public void Dispose()
        {
            string exit = Interlocked.Exchange(ref _exit, null);
            if (exit != null)
            {
                _module.TraceInformation(exit.Replace("{Elapsed}", _stopwatch.Elapsed.ToString()));
            }
        }
    }

    /// <summary>
    /// Waits for a debugger where HKLM\<see cref="RegBasePath"/>\<see cref="SubkeyName"/> has WaitForDebugger = 1.
    /// </summary>
    public static class DebuggerSupport
    {
        public static string RegBasePath { get; set; }

        public static string SubkeyName { get; set; }

        public static void WaitForDebuggerAttached() => Wait(false);

        public static void ConsoleWaitForDebuggerAttached() => Wait(true);

        private static void Wait(bool console)
        {
            if (RegBasePath == null)
            {
                return;
            }

            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegBasePath + "\\" + SubkeyName))
            {
                if (!Equals(key?.GetValue("WaitForDebugger"), 1))
                {
                    return;
                }
            }

            if (console)
            {
                System.Console.WriteLine("Waiting for a debugger to attach to process {0}...", Process.GetCurrentProcess().Id);
            }

            while (!Debugger.IsAttached)
            {
                Thread.Sleep(100);
            }
        }
    }
}
