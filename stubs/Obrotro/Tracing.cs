// Stand-in for Obrotro's diagnostics library (Obrotro.Diagnostics.Tracing), with an in-process stand-in for
// the CDF (ETW) trace sessions of Windows: only the members that CdfCaptureService calls.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Obrotro.Diagnostics.Tracing
{
    /// <summary>
    /// A named source of traces: they go to its <see cref="TraceProvider"/>, or to CDF once <see cref="Log.UseCdf"/> is called for it.
    /// </summary>
    public class TraceModule
    {
        public TraceModule(string name) : this(name, TraceProviderFactory.Create())
        {
        }

        internal TraceModule(string name, TraceProvider traceProvider)
        {
            Name = name;
            TraceProvider = traceProvider;
        }

        public string Name { get; }

        public TraceProvider TraceProvider { get; }

        internal bool UsesCdf { get; set; }

        public void TraceInformation(string format, params object[] args) => Trace(TraceEventType.Information, format, args);

        public void TraceWarning(string format, params object[] args) => Trace(TraceEventType.Warning, format, args);

        public void TraceError(string format, params object[] args) => Trace(TraceEventType.Error, format, args);

        public EntryExitTracker TraceEntryExit(string format, params object[] args)
        {
            string text = Format(format, args);
            return new EntryExitTracker(this, "Enter: " + text, "Exit: " + text + " - Took: {Elapsed}");
        }

        public EntryExitTracker TracePerformance(string format) => new EntryExitTracker(this, null, format);

        private void Trace(TraceEventType level, string format, object[] args)
        {
            TraceRecord record = new TraceRecord(Name, level, Format(format, args));
            if (UsesCdf)
            {
                CdfSession.Write(record);
            }
            else
            {
                TraceProvider?.Write(record);
            }
        }

        private static string Format(string format, object[] args) =>
            args == null || args.Length == 0 ? format : string.Format(CultureInfo.CurrentCulture, format, args);
    }

    /// <summary>
    /// One trace, as CDF hands it to a session.
    /// </summary>
    public sealed class TraceRecord
    {
        private static readonly int s_processId = Process.GetCurrentProcess().Id;

        public TraceRecord(string module, TraceEventType level, string message)
        {
            Module = module;
            Level = level;
            Message = message;
        }

        public DateTime Time { get; } = DateTime.Now;
        public string Module { get; }
        public TraceEventType Level { get; }
        public int ProcessId { get; } = s_processId;
        public int ThreadId { get; } = Thread.CurrentThread.ManagedThreadId;
        public string Message { get; }

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}:{2}] {3} {4}: {5}", Time, ProcessId, ThreadId, Module, Level, Message);
    }

    /// <summary>
    /// In-process stand-in for a CDF (ETW) trace session: it receives the traces that the modules it enabled write to CDF.
    /// </summary>
    public sealed class CdfSession : IDisposable
    {
        /// <summary>
        /// Sessions are kept in a static list, so only traces written in this process reach them.
        /// ETW sessions receive a provider's events from any process.
        /// </summary>
        private static readonly List<CdfSession> s_sessions = new List<CdfSession>();
        private readonly HashSet<string> _modules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Action<TraceRecord> _capture;

        public CdfSession(Action<TraceRecord> capture)
        {
            _capture = capture;
            lock (s_sessions)
            {
                s_sessions.Add(this);
            }
        }

        public void Enable(string module)
        {
            lock (_modules)
            {
                _modules.Add(module);
            }
        }

        public void Disable(string module)
        {
            lock (_modules)
            {
                _modules.Remove(module);
            }
        }

        /// <summary>
        /// What a module does to trace to CDF: every session that enabled it receives the trace.
        /// </summary>
        public static void Write(TraceRecord record)
        {
            CdfSession[] sessions;
            lock (s_sessions)
            {
                sessions = s_sessions.ToArray();
            }

            foreach (CdfSession session in sessions)
            {
                bool enabled;
                lock (session._modules)
                {
                    enabled = session._modules.Contains(record.Module);
                }

                if (enabled)
                {
                    session._capture(record);
                }
            }
        }

        public void Dispose()
        {
            lock (s_sessions)
            {
                s_sessions.Remove(this);
            }
        }
    }

    public static class TraceProviderFactory
    {
        /// <summary>
        /// The name of the <see cref="TraceProvider"/> type that new trace modules get; null: none.
        /// </summary>
        public static string ProviderType { get; set; }

        internal static TraceProvider Create() => ProviderType == null
            ? null
            : (TraceProvider)Activator.CreateInstance(typeof(TraceProvider).Assembly.GetType(typeof(TraceProvider).Namespace + "." + ProviderType, true));
    }

    public abstract class TraceProvider
    {
        public abstract void Write(TraceRecord record);

        public virtual void Flush()
        {
        }
    }

    /// <summary>
    /// Writes each message to the console as it comes.
    /// </summary>
    public class ConsoleProvider : TraceProvider
    {
        public override void Write(TraceRecord record) => Console.WriteLine(record.Message);
    }

    /// <summary>
    /// Queues the traces and writes them in the background; <see cref="Flush"/>, Dispose and the process's exit write all that is queued.
    /// </summary>
    public abstract class QueuedProvider : TraceProvider, IDisposable
    {
        private readonly object _queueLock = new object();
        private readonly Timer _timer;
        private List<TraceRecord> _queue = new List<TraceRecord>();

        protected QueuedProvider()
        {
            _timer = new Timer(_ => BackgroundFlush(), null, 200, 200);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Dispose();
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Dispose();
        }

        protected object WriteLock { get; } = new object();

        public override void Write(TraceRecord record)
        {
            lock (_queueLock)
            {
                _queue.Add(record);
            }
        }

        public override void Flush()
        {
            lock (WriteLock)
            {
                List<TraceRecord> records;
                lock (_queueLock)
                {
                    records = _queue;
                    _queue = new List<TraceRecord>();
                }

                WriteRecords(records);
            }
        }

        /// <summary>
        /// Writes all that is queued and closes the output; a later trace opens it again.
        /// </summary>
        public void Dispose()
        {
            lock (WriteLock)
            {
                Flush();
                Close();
            }
        }

        protected abstract void WriteRecords(IList<TraceRecord> records);

        protected virtual void Close()
        {
        }

        private void BackgroundFlush()
        {
            try
            {
                Flush();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }

    public class QueuedConsoleProvider : QueuedProvider
    {
        protected override void WriteRecords(IList<TraceRecord> records)
        {
            foreach (TraceRecord record in records)
            {
                Console.WriteLine(record);
            }
        }
    }

    /// <summary>
    /// Writes CSV rows to TraceProvider.Csv.BaseFilename, opened on the first trace. On <see cref="Rotate"/>, or past
    /// TraceProvider.Csv.SizeLimit MB, that file is renamed with a time stamp and a new one started; at most
    /// TraceProvider.Csv.TrailCount of the renamed files are kept.
    /// </summary>
    public class QueuedCsvProvider : QueuedProvider
    {
        private readonly string _fileName = ConfigurationManager.AppSettings["TraceProvider.Csv.BaseFilename"];
        private readonly long _sizeLimit = long.Parse(ConfigurationManager.AppSettings["TraceProvider.Csv.SizeLimit"], CultureInfo.InvariantCulture) * 1024 * 1024;
        private readonly int _trailCount = int.Parse(ConfigurationManager.AppSettings["TraceProvider.Csv.TrailCount"], CultureInfo.InvariantCulture);
        private StreamWriter _writer;

        public void Rotate()
        {
            lock (WriteLock)
            {
                Flush();
                Roll();
            }
        }

        protected override void WriteRecords(IList<TraceRecord> records)
        {
            foreach (TraceRecord record in records)
            {
                if (_writer == null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_fileName)));
                    _writer = new StreamWriter(_fileName, true);
                    if (_writer.BaseStream.Length == 0)
                    {
                        _writer.WriteLine("Time,Module,Level,ProcessId,ThreadId,Message");
                    }
                }

                _writer.WriteLine(string.Join(",", new object[]
                {
                    record.Time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), record.Module, record.Level, record.ProcessId, record.ThreadId, record.Message
                }.Select(Quote)));
            }

            _writer?.Flush();
            if (_writer?.BaseStream.Length > _sizeLimit)
            {
                Roll();
            }
        }

        protected override void Close()
        {
            _writer?.Dispose();
            _writer = null;
        }

        private void Roll()
        {
            Close();
            if (!File.Exists(_fileName))
            {
                return;
            }

            string folder = Path.GetDirectoryName(Path.GetFullPath(_fileName));
            string name = Path.GetFileNameWithoutExtension(_fileName);
            string extension = Path.GetExtension(_fileName);
            File.Move(_fileName, Path.Combine(folder, name + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + extension));
            foreach (string old in Directory.GetFiles(folder, name + ".*" + extension).OrderByDescending(file => file, StringComparer.Ordinal).Skip(_trailCount))
            {
                File.Delete(old);
            }
        }

        private static string Quote(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
    }
}
