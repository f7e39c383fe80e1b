// Stand-in for Obrotro.Evretor.Utils.Windows: only the members that CdfCaptureService calls. Services works on
// the lock file of mono-service, the host that runs the service here; the shell link declarations are Windows' own.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.ServiceProcess;
using System.Threading;

namespace Obrotro.Evretor.Utils.Windows
{
    public static class Mutex
    {
        /// <summary>
        /// Opens the named mutex with <paramref name="rights"/>, else creates it; tries <paramref name="attempts"/> times.
        /// </summary>
        public static System.Threading.Mutex OpenOrCreate(string name, MutexRights rights, int attempts) => Handles.OpenOrCreate(
            () => System.Threading.Mutex.OpenExisting(name, rights), () => new System.Threading.Mutex(false, name), attempts);
    }

    public static class Event
    {
        /// <summary>
        /// Opens the named auto-reset event with <paramref name="rights"/>, else creates it; tries <paramref name="attempts"/> times.
        /// </summary>
        public static EventWaitHandle OpenOrCreate(string name, EventWaitHandleRights rights, int attempts) => Handles.OpenOrCreate(
            () => EventWaitHandle.OpenExisting(name, rights), () => new EventWaitHandle(false, EventResetMode.AutoReset, name), attempts);
    }

    internal static class Handles
    {
        public static T OpenOrCreate<T>(Func<T> open, Func<T> create, int attempts)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return open();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                }

                try
                {
                    return create();
                }
                catch (UnauthorizedAccessException) when (attempt < attempts)
                {
                    // Created meanwhile with other rights: open it.
                }
            }
        }
    }

    public static class Windows
    {
        /// <summary>
        /// The services that mono-service runs: each keeps its process id in /tmp/&lt;service&gt;.exe.lock and stops on SIGTERM.
        /// </summary>
        public static class Services
        {
            public static bool Exists(string serviceName) => File.Exists(LockFile(serviceName));

            public static ServiceControllerStatus GetServiceStatus(string serviceName) =>
                ProcessId(serviceName) is int pid && kill(pid, 0) == 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

            public static void StopService(string serviceName, TimeSpan timeout)
            {
                if (GetServiceStatus(serviceName) == ServiceControllerStatus.Stopped)
                {
                    return;
                }

                kill(ProcessId(serviceName).Value, 15);
                DateTime deadline = DateTime.UtcNow + timeout;
                while (GetServiceStatus(serviceName) != ServiceControllerStatus.Stopped)
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new System.ServiceProcess.TimeoutException("The service " + serviceName + " did not stop.");
                    }

                    Thread.Sleep(100);
                }
            }

            public static void DeleteService(string serviceName, TimeSpan timeout)
            {
                StopService(serviceName, timeout);
                File.Delete(LockFile(serviceName));
            }

            private static string LockFile(string serviceName) => Path.Combine("/tmp", serviceName + ".exe.lock");

            private static int? ProcessId(string serviceName)
            {
                try
                {
                    return int.Parse(File.ReadAllText(LockFile(serviceName)).Trim());
                }
                catch (Exception ex) when (ex is IOException || ex is FormatException)
                {
                    return null;
                }
            }
        }

        public static class Process
        {
            /// <summary>
            /// The process that started this one (from /proc/self/stat), or null.
            /// </summary>
            public static System.Diagnostics.Process GetParentProcess()
            {
                try
                {
                    string stat = File.ReadAllText("/proc/self/stat");
                    return System.Diagnostics.Process.GetProcessById(int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]));
                }
                catch (Exception ex) when (ex is IOException || ex is ArgumentException)
                {
                    return null;
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int kill(int pid, int signal);
    }

    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    public class ShellLink
    {
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    public interface IShellLinkW
    {
        void _VtblGap1_4(); // GetPath, GetIDList, SetIDList, GetDescription
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void _VtblGap2_1(); // GetWorkingDirectory
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void _VtblGap3_1(); // GetArguments
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void _VtblGap4_3(); // GetHotkey, SetHotkey, GetShowCmd
        void SetShowCmd(int iShowCmd);
        void _VtblGap5_1(); // GetIconLocation
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void _VtblGap6_2(); // SetRelativePath, Resolve
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }
}
