/*
 * Runs the CdfCaptureService executable end to end as separate processes and checks exit codes,
 * console output, log files, config and registry. Each test calls Copy to build its own folder
 * with the exe, its stub library, a provider list and a config aimed at that folder's logs. It
 * then drives the exe through Run, which starts a process, waits until its output meets a
 * condition and types keys into its input. Wait polls for about 30 seconds and backs both Run and
 * the file checks around mono-service. Registry keys and the /tmp lock file are shared by all
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Obrotro.Evretor.CdfCapture.Service.Tests
{
    /// <summary>
    /// CdfCaptureService.exe started as a user starts it: under Mono, in a terminal (script), under mono-service,
    /// and through the InstallUtil stand-in. Each runs in a copy of the exe whose logs folder is its own.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The uninstall test creates this key and expects it gone; the install test expects it
        /// absent after rollback.
        /// </summary>
        private const string ModuleKey = @"SYSTEM\CurrentControlSet\Control\Obrotro\Tracing\Modules\CdfCaptureService";
        /// <summary>
        /// Folder the service assembly was loaded from, source of the exe, stub library and
        /// unmodified config.
        /// </summary>
        private static readonly string s_folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);

        [Fact]
        public void Help_PrintsTitleCopyrightAndUsage_UnknownSwitchFails()
        {
            string folder = Copy("Other");
            (int exitCode, string output) = Run(folder, "mono", "CdfCaptureService.exe /Help");
            Assert.Equal(0, exitCode);
            // Anchored at the start, so the title must be the first output line; this relies on
            // Run stripping carriage returns.
            Assert.Matches(@"^Obrotro CDF Capture Service \[Version: 1\.0\.0\.0\]\nCopyright © Obrotro\n\nUsage:", output);
            Assert.Contains("/applyconfig", output);
            Assert.Equal(255, Run(folder, "mono", "CdfCaptureService.exe /bogus").exitCode);
        }

        [Fact]
        public void Run_ShowsCapturedTracesOnConsole_EscStopsWithExitCode0()
        {
            string folder = Copy("Other");
            (int exitCode, string output) = Run(folder, "script", "-qfec \"mono CdfCaptureService.exe /run\" /dev/null",
                text => text.Contains("Press the [Esc] key to exit..."), "f", "\u001b");
            // script -e passes on the child's exit code, so 0 is the service's own; its
            // pseudo-terminal gives the exe a console to read keys from.
            Assert.Equal(0, exitCode);
            Assert.Contains("CdfCaptureService Information: Enter: OnCustomCommand(Flush)", output);
            Assert.Contains("CdfCaptureService Information: Enter: OnCustomCommand(Stop)", output);
            // At site Other a console run writes nothing to disk, so no logs folder appears.
            Assert.False(Directory.Exists(Path.Combine(folder, "logs")));
        }

        [Fact]
        public void Run_AtLbmSite_WritesEtl_FlushWritesInMemoryEtl()
        {
            string folder = Copy("Lbm");
            string etl = Path.Combine(folder, "logs", "CdfCapture.etl");
            (int exitCode, string output) = Run(folder, "script", "-qfec \"mono CdfCaptureService.exe /run\" /dev/null",
                text => File.Exists(etl), "f", "s");
            Assert.Equal(0, exitCode);
            Assert.Contains("EtlSession - Site: Lbm, capturing: CdfCaptureService", output);
            // At this site traces go to the etl instead of the console, so the prompt is in the
            // file but not the output.
            Assert.DoesNotContain("Press the [Esc] key", output);
            Assert.Contains("Press the [Esc] key to exit...", File.ReadAllText(etl));
            Assert.Contains("Press the [Esc] key to exit...", File.ReadAllText(Path.Combine(folder, "logs", "CdfCapture.InMemory.etl")));
        }

        [Fact]
        public void Service_UnderMonoService_CapturesToCsv_SigtermCompletesTheFile()
        {
            string folder = Copy("Other");
            string csv = Path.Combine(folder, "logs", "CdfCapture.csv");
            // mono-service detaches, so 0 only means the service was launched; -d: sets its
            // working folder to the copy.
            Assert.Equal(0, Run(folder, "mono-service", "-d:" + folder + " CdfCaptureService.exe").exitCode);
            // The OnStart exit record shows start-up has finished before the service is stopped.
            Wait(() => File.Exists(csv) && File.ReadAllText(csv).Contains("Exit: CdfCaptureService.OnStart"));
            // The lock file holds the service's process id; kill sends SIGTERM by default, which
            // mono-service turns into a stop.
            Assert.Equal(0, Run(folder, "kill", File.ReadAllText("/tmp/CdfCaptureService.exe.lock")).exitCode);
            // mono-service deletes its lock file on shutdown, so its absence means OnStop has run
            // and the csv is complete.
            Wait(() => !File.Exists("/tmp/CdfCaptureService.exe.lock"));
            string[] lines = File.ReadAllLines(csv);
            Assert.Contains(",CdfCaptureService,Information,", lines[1]);
            Assert.EndsWith("CsvSession - Site: Other, capturing: CdfCaptureService\"", lines[1]);
            Assert.Contains(",Exit: CdfCaptureService.OnStop - Took: ", lines[lines.Length - 1]);
        }

        [Fact]
        public void Uninstall_RemovesRegistryKeysShortcutsAndLogs()
        {
            string folder = Copy("Other");
            Registry.LocalMachine.CreateSubKey(@"Software\Obrotro\CdfCaptureService\Diagnostics").Dispose();
            Registry.LocalMachine.CreateSubKey(ModuleKey).Dispose();
            // Capital L: on a case-sensitive file system this is a different folder from the
            // lowercase logs the config names.
            Directory.CreateDirectory(Path.Combine(folder, "Logs"));
            File.WriteAllText(Path.Combine(folder, "Flush CDF.lnk"), string.Empty);

            (int exitCode, string output) = Run(folder, "mono", "CdfCaptureService.exe /uninstall");
            Assert.Equal(0, exitCode);
            Assert.Contains("Removing trace module CdfCaptureService...", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\CdfCaptureService"));
            Assert.Null(Registry.LocalMachine.OpenSubKey(ModuleKey));
            Assert.False(File.Exists(Path.Combine(folder, "Flush CDF.lnk")));
            Assert.False(Directory.Exists(Path.Combine(folder, "Logs")));
            // The lowercase logs folder remains, and its csv must hold a logged
            // NotImplementedException.
            Assert.Contains("System.NotImplementedException", File.ReadAllText(Path.Combine(folder, "logs", "CdfCapture.csv")));
        }

        [Fact]
        public void Install_RewritesConfig_ThenRollsBackWhereMonoHasNoAcls()
        {
            string folder = Copy("Other");
            string logs = Path.Combine(folder, "My Logs");
            // Replaces the config Copy rewrote with the unmodified one, so each value checked
            // below comes from the install switches.
            File.Copy(Path.Combine(s_folder, "CdfCaptureService.exe.config"), Path.Combine(folder, "CdfCaptureService.exe.config"), true);
            (int exitCode, string output) = Run(folder, "mono", "CdfCaptureService.exe /install /Site=Lbm /SizeLimit=10 /TrailCount=5 \"/LogsFolder=" + logs + "\"");
            // Install ends with 255 on the PlatformNotSupportedException; rollback removes the
            // module key but leaves the rewritten config.
            Assert.Equal(255, exitCode);
            Assert.Contains("Registering trace module CdfCaptureService...", output);
            Assert.Contains("PlatformNotSupportedException", output);
            Assert.Contains("Rolling back...", output);
            Assert.Null(Registry.LocalMachine.OpenSubKey(ModuleKey));
            string config = File.ReadAllText(Path.Combine(folder, "CdfCaptureService.exe.config"));
            Assert.Contains("<add key=\"Site\" value=\"Lbm\" />", config);
            Assert.Contains("<add key=\"TraceProvider.Csv.SizeLimit\" value=\"10\" />", config);
            Assert.Contains("<add key=\"TraceProvider.Csv.TrailCount\" value=\"5\" />", config);
            Assert.Contains("<add key=\"TraceProvider.Csv.BaseFilename\" value=\"" + logs + "/CdfCapture.csv\" />", config);
            Assert.Contains("<add key=\"CdfAutoLog.InMemory.LogFileName\" value=\"" + logs + "/CdfCapture.InMemory.etl\" />", config);
        }

        /// <summary>
        /// A copy of the exe in a new folder, whose config names <paramref name="site"/> and the folder's "logs".
        /// </summary>
        private static string Copy(string site)
        {
            // A new GUID in N format gives each call its own folder, so tests never share logs or
            // config.
            string folder = Path.Combine(Path.GetTempPath(), "CdfCaptureService.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "CdfCaptureService.exe", "Obrotro.Stubs.dll" })
            {
                File.Copy(Path.Combine(s_folder, file), Path.Combine(folder, file));
            }

            File.WriteAllText(Path.Combine(folder, "TraceProviders.json"), "{\"Providers\":[{\"Name\":\"CdfCaptureService\",\"Capture\":true}]}");
            // Every value="Other" becomes the site, a no-op for Other, and the Windows logs path
            // becomes this folder's logs with forward slashes.
            File.WriteAllText(Path.Combine(folder, "CdfCaptureService.exe.config"), File.ReadAllText(Path.Combine(s_folder, "CdfCaptureService.exe.config"))
                .Replace("value=\"Other\"", "value=\"" + site + "\"").Replace(@"C:\Logs\CDF\", folder + "/logs/"));
            return folder;
        }

        /// <summary>
        /// Runs <paramref name="fileName"/>; once <paramref name="ready"/> holds for its output, types <paramref name="keys"/>.
        /// </summary>
        private static (int exitCode, string output) Run(string folder, string fileName, string arguments, Func<string, bool> ready = null, params string[] keys)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            var output = new StringBuilder();
            using (Process process = Process.Start(startInfo))
            {
                // The handler runs on another thread, so every access to output takes the lock.
                process.OutputDataReceived += (sender, e) => { lock (output) output.Append(e.Data).Append('\n'); };
                process.BeginOutputReadLine();
                if (ready != null)
                {
                    Wait(() => { lock (output) return ready(output.ToString()); });
                }

                foreach (string key in keys)
                {
                    process.StandardInput.Write(key);
                    process.StandardInput.Flush();
                    // Gives the process a second to act on each key before the next.
                    Thread.Sleep(1000);
                }

                // Fails if the process runs past 60 seconds; the parameterless wait then lets the
                // asynchronous output reach its end before it is read.
                Assert.True(process.WaitForExit(60000));
                process.WaitForExit();
                lock (output)
                {
                    // Output through the script pseudo-terminal ends lines in \r\n; stripping \r
                    // lets assertions match on \n alone.
                    return (process.ExitCode, output.ToString().Replace("\r", string.Empty));
                }
            }
        }

        private static void Wait(Func<bool> condition)
        {
            // The condition is checked before each sleep, so one already true returns at once; 300
            // polls at 100 ms give about 30 seconds.
            for (int i = 0; !condition(); i++)
            {
                Assert.True(i < 300, "Timed out");
                Thread.Sleep(100);
            }
        }
    }
}
