/*
 * Reads TraceProviders.json, enables in a CdfSession every provider whose Capture flag is set,
 * disables those no longer wanted, and gives its Capture method to that session so records go to
 * the trace module's provider. OnStart must run first, because it creates the CdfSession that
 * ApplyConfig enables and disables modules on. A later ApplyConfig(false) first promotes a
 * non-empty TraceProviders.new.json to TraceProviders.json, keeping a backup. _captured holds the
 * module names enabled by the last successful apply. Stop, OnStop and Dispose share one teardown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Interfaces;

namespace Obrotro.Evretor.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Captures, in a CDF session, the providers of TraceProviders.json that have Capture set, and writes each trace to
    /// the trace module's provider: CSV in the service, the console under /run.
    /// </summary>
    internal class CsvSession : ICaptureSession
    {
        /// <summary>
        /// The folder of the assembly holding Program; all three JSON files are resolved against
        /// it, not against the working directory.
        /// </summary>
        private static readonly string s_folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        private readonly ICdfCaptureService _service;
        private CdfSession _cdfSession;
        /// <summary>
        /// Starts empty, so the first apply only enables modules; it is replaced by a new set
        /// rather than changed in place.
        /// </summary>
        private HashSet<string> _captured = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public CsvSession(ICdfCaptureService service, TraceModule traceModule)
        {
            _service = service;
            TraceModule = traceModule;
        }

        public bool CanFlush => true;

        /// <summary>
        /// Rotate casts with "as", so it does nothing for any other provider type.
        /// </summary>
        public virtual bool CanRotate => TraceModule.TraceProvider is QueuedCsvProvider;

        public bool CanApplyConfig => true;

        public bool CanStop => true;

        protected TraceModule TraceModule { get; }

        public void OnStart(Action started)
        {
            // ApplyConfig catches and logs its own errors, so started is still called when the
            // config cannot be read.
            _cdfSession = new CdfSession(Capture);
            ApplyConfig(true);
            started();
        }

        public void OnStop() => Stop();

        public virtual void Flush() => TraceModule.TraceProvider?.Flush();

        public void Rotate() => (TraceModule.TraceProvider as QueuedCsvProvider)?.Rotate();

        public void ApplyConfig(bool initial)
        {
            string configFile = Path.Combine(s_folder, "TraceProviders.json");
            string newConfigFile = Path.Combine(s_folder, "TraceProviders.new.json");
            try
            {
                if (!initial)
                {
                    string newConfig = File.Exists(newConfigFile) ? File.ReadAllText(newConfigFile) : string.Empty;
                    if (string.IsNullOrWhiteSpace(newConfig))
                    {
                        TraceModule.TraceInformation(GetType().Name + ".ApplyConfig - TraceProviders.new.json is empty: nothing to apply");
                        return;
                    }

                    // The new JSON is parsed before any file is touched; malformed JSON throws
                    // into the catch and leaves both files as they were. The result itself is
                    // discarded.
                    CapturedModules(newConfig);
                    // File.Copy needs an existing TraceProviders.json; if it is missing, the
                    // exception is logged and nothing is written.
                    File.Copy(configFile, Path.Combine(s_folder, "TraceProviders.bak.json"), true);
                    File.WriteAllText(configFile, newConfig);
                    // Emptying the new file makes a repeated apply take the "nothing to apply"
                    // branch instead of reapplying it.
                    File.WriteAllText(newConfigFile, string.Empty);
                }

                // A missing config yields an empty set, which disables every module captured so
                // far.
                HashSet<string> wanted = CapturedModules(File.Exists(configFile) ? File.ReadAllText(configFile) : string.Empty);
                // Names compare case-insensitively: with _captured {A, B} and wanted {b, C}, only
                // A is disabled, then b and C are enabled, b again although already captured.
                foreach (string module in _captured.Except(wanted))
                {
                    _cdfSession.Disable(module);
                }

                foreach (string module in wanted)
                {
                    _cdfSession.Enable(module);
                }

                // Set only after all Disable and Enable calls succeed; if one throws, the old set
                // is kept.
                _captured = wanted;
                TraceModule.TraceInformation("{0} - Site: {1}, capturing: {2}", GetType().Name, _service.SiteId, string.Join(", ", wanted));
            }
            catch (Exception ex)
            {
                TraceModule.TraceError(GetType().Name + ".ApplyConfig - Error: {0}", ex);
            }
        }

        public virtual void Stop()
        {
            // The exchange lets only the first caller dispose the session, so repeated Stop,
            // OnStop or Dispose calls are harmless.
            Interlocked.Exchange(ref _cdfSession, null)?.Dispose();
            TraceModule.TraceProvider?.Flush();
        }

        public void Dispose() => Stop();

        protected virtual void Capture(TraceRecord record) => TraceModule.TraceProvider?.Write(record);

        private static HashSet<string> CapturedModules(string json)
        {
            HashSet<string> modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrWhiteSpace(json))
            {
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    CdfCaptureConfig config = (CdfCaptureConfig)new DataContractJsonSerializer(typeof(CdfCaptureConfig)).ReadObject(stream);
                    // Entries with a null Name or Capture false are skipped, a missing Providers
                    // list yields an empty set, and names differing only in case collapse to one.
                    modules.UnionWith(config.Providers?.Where(provider => provider?.Name != null && provider.Capture).Select(provider => provider.Name) ?? Enumerable.Empty<string>());
                }
            }

            return modules;
        }
    }
}
