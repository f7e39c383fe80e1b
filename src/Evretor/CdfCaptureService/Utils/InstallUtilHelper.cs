using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Obrotro.Evretor.CdfCapture.Service.Utils
{
    /// <summary>
    /// Runs the framework's InstallUtil.exe on this assembly.
    /// </summary>
    internal static class InstallUtilHelper
    {
        /// <summary>
        /// InstallUtil's arguments for <paramref name="action"/> ("/i" or "/u") and the installer switches of the command line.
        /// </summary>
        public static string BuildInstallUtilArgs(string action)
        {
            return string.Join(" ", new[] { action, "/LogFile=", "/LogToConsole=true", "/ShowCallStack" }
                .Concat(ServiceCommandLine.Instance.InstallerArgs.Select(arg => arg.Contains(" ") ? "\"" + arg + "\"" : arg)));
        }

        /// <summary>
        /// Starts InstallUtil on <paramref name="assemblyPath"/>; returns its exit code when it waits for it, else 0.
        /// </summary>
        public static int LaunchInstallUtil(string assemblyPath, string args, bool runAsAdmin, bool waitForInstallUtilLaunch, bool waitForExit)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "InstallUtil.exe"),
                args + " \"" + assemblyPath + "\"")
            {
                UseShellExecute = runAsAdmin,
                Verb = runAsAdmin ? "runas" : string.Empty
            };

            Func<int> launch = () =>
            {
                using (Process process = Process.Start(startInfo))
                {
                    if (!waitForExit)
                    {
                        return 0;
                    }

                    process.WaitForExit();
                    return process.ExitCode;
                }
            };

            if (!waitForInstallUtilLaunch)
            {
                Task.Run(launch);
                return 0;
            }

            return launch();
        }
    }
}
