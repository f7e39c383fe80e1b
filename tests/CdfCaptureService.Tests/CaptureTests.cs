/*
 * Runs the capture service in this process and checks the CSV file that Log.Default's queued CSV
 * provider writes. Each test writes TraceProviders.json beside the assembly, starts a new service,
 * feeds it records through CdfSession.Write as traced modules would, and sends custom commands
 * through the named mutex and event handshake. It then reads the CSV file and the folder of
 * renamed files. Both tests delete and reuse the same CdfLogs folder and config files, so they
 * can't run side by side.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using Obrotro.Diagnostics;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Utils;
using Obrotro.Evretor.Utils.Windows;
using Xunit;

namespace Obrotro.Evretor.CdfCapture.Service.Tests
{
    /// <summary>
    /// The service in this process, joined as Program joins it for /run /noconsole: its own module is Log.Default,
    /// written to the CSV file of this assembly's App.config (SizeLimit 1 MB, TrailCount 2).
    /// </summary>
    public class CaptureTests
    {
        private static readonly string s_folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        /// <summary>
        /// Relative to the working directory, unlike s_folder. It has to match the App.config base
        /// file name, because the provider writes there.
        /// </summary>
        private static readonly string s_csv = Path.GetFullPath("CdfLogs/CdfCapture.csv");

        static CaptureTests()
        {
            // This must run before Log.Default is first read. Its Lazy creates the provider
            // through TraceProviderFactory only once, and a null ProviderType gives no provider,
            // so the QueuedProvider cast in Start would then throw.
            TraceProviderFactory.ProviderType = nameof(QueuedCsvProvider);
            // Sends Log.Default's own traces straight to the CSV provider rather than through
            // CdfSession.
            Log.UsePrivateLog();
        }

        [Fact]
        public void Csv_HoldsEnabledModulesOnly_FlushRotateAndSizeLimit()
        {
            using (var service = Start("Enabled"))
            {
                // Quote wraps the comma-bearing text in quotes and doubles the inner quotes,
                // giving the "a ""quoted"", message" field checked below.
                Trace("Enabled", "a \"quoted\", message");
                Trace("Other", "never");
                // Without the flush, rows could still sit in the queue until the 200 ms timer
                // writes them.
                Command(service, ServiceCommands.Flush);
                string[] lines = File.ReadAllLines(s_csv);
                Assert.Equal("Time,Module,Level,ProcessId,ThreadId,Message", lines[0]);
                // ThreadId matches this thread because TraceRecord captures it when Trace builds
                // the record here.
                Assert.Contains(lines, line => line.EndsWith(",Enabled,Information," + Process.GetCurrentProcess().Id + "," + System.Threading.Thread.CurrentThread.ManagedThreadId + ",\"a \"\"quoted\"\", message\""));
                Assert.Contains(lines, line => line.Contains(",Information,") && line.EndsWith("CdfCaptureService.FlushCommand..."));
                Assert.DoesNotContain(lines, line => line.Contains("never"));

                // Roll keeps only the TrailCount (2) newest renamed files, by descending ordinal
                // name order, so three rotations are expected to leave two.
                for (int i = 0; i < 3; i++)
                {
                    Command(service, ServiceCommands.Rotate);
                }

                Assert.Equal(2, Directory.GetFiles("CdfLogs", "CdfCapture.*.csv").Length);
                // 1100 rows of more than 1000 bytes each pass the 1 MB limit of 1,048,576 bytes.
                // The size is checked only after a batch is written, so the renamed file exceeds
                // the limit while the new file starts small.
                for (int i = 0; i < 1100; i++)
                {
                    Trace("Enabled", new string('x', 1000));
                }

                Command(service, ServiceCommands.Flush);
                Assert.Contains(Directory.GetFiles("CdfLogs", "CdfCapture.*.csv"), file => new FileInfo(file).Length > 1024 * 1024);
                Assert.True(new FileInfo(s_csv).Length < 1024 * 1024);
                Command(service, ServiceCommands.Stop);
                service.ExecuteStop();
            }
        }

        [Fact]
        public void ApplyConfig_TakesValidNewFile_BrokenOrEmptyOneChangesNothing()
        {
            string newFile = Path.Combine(s_folder, "TraceProviders.new.json");
            using (var service = Start("Enabled"))
            {
                File.WriteAllText(newFile, "{ \"Providers\": [");
                Command(service, ServiceCommands.ApplyConfig);
                File.WriteAllText(newFile, string.Empty);
                Command(service, ServiceCommands.ApplyConfig);
                Trace("Enabled", "still captured");
                Trace("Disabled", "not yet");

                string oldConfig = File.ReadAllText(Path.Combine(s_folder, "TraceProviders.json"));
                File.WriteAllText(newFile, Providers("Disabled"));
                Command(service, ServiceCommands.ApplyConfig);
                Trace("Enabled", "no longer");
                Trace("Disabled", "now captured");
                Command(service, ServiceCommands.Flush);

                Assert.Equal(oldConfig, File.ReadAllText(Path.Combine(s_folder, "TraceProviders.bak.json")));
                Assert.Equal(Providers("Disabled"), File.ReadAllText(Path.Combine(s_folder, "TraceProviders.json")));
                Assert.Equal(0, new FileInfo(newFile).Length);
                string csv = File.ReadAllText(s_csv);
                Assert.Contains(",Error,", csv.Split('\n').Single(line => line.Contains("CsvSession.ApplyConfig - Error")));
                Assert.Contains("still captured", csv);
                Assert.Contains("now captured", csv);
                Assert.DoesNotContain("not yet", csv);
                Assert.DoesNotContain("no longer", csv);
                service.ExecuteStop();
            }
        }

        /// <summary>
        /// Three providers: Log.Default's module, the given module, and "Other" with Capture false.
        /// </summary>
        private static string Providers(string module) =>
            "{\"Providers\":[{\"Name\":\"" + Log.Default.Name + "\",\"Capture\":true},{\"Name\":\"" + module + "\",\"Capture\":true},{\"Name\":\"Other\",\"Capture\":false}]}";

        private static CdfCaptureService Start(string module)
        {
            ((QueuedProvider)Log.Default.TraceProvider).Dispose();
            if (Directory.Exists("CdfLogs"))
            {
                Directory.Delete("CdfLogs", true);
            }

            // Written before ExecuteStart so that the initial config already enables the module.
            File.WriteAllText(Path.Combine(s_folder, "TraceProviders.json"), Providers(module));
            var service = new CdfCaptureService(Log.Default);
            service.ExecuteStart(new string[0]);
            return service;
        }

        /// <summary>
        /// Only the sessions that enabled this module name receive the record.
        /// </summary>
        private static void Trace(string module, string message) => CdfSession.Write(new TraceRecord(module, TraceEventType.Information, message));

        private static void Command(CdfCaptureService service, ServiceCommands command)
        {
            // Holding the mutex keeps other commands from interleaving. The event is auto-reset,
            // so each wait consumes one signal, and the test waits up to 5 s for it.
            using (System.Threading.Mutex mutex = Mutex.OpenOrCreate(CdfCaptureService.CustomCommandMutexName, MutexRights.Modify | MutexRights.Synchronize, 100))
            using (System.Threading.EventWaitHandle ev = Event.OpenOrCreate(CdfCaptureService.CustomCommandEventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize, 100))
            {
                mutex.WaitOne();
                try
                {
                    service.ExecuteCustomCommand((int)command);
                    Assert.True(ev.WaitOne(5000));
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
