/*
 * Replaces Capture so that each record is appended to the file named by the CdfAutoLog.LogFileName
 * setting and also kept in a bounded queue of the latest records. Flush overwrites the
 * CdfAutoLog.InMemory.LogFileName file with that queue. Every use of the writer and the queue
 * happens under a lock on _latest. The writer is opened on the first record and closed by Stop.
 */
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Obrotro.Diagnostics.Tracing;
using Obrotro.Evretor.CdfCapture.Service.Interfaces;

namespace Obrotro.Evretor.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// Captures the same providers as <see cref="CsvSession"/> into CdfAutoLog.LogFileName, and keeps the latest traces
    /// in memory: <see cref="Flush"/> writes them to CdfAutoLog.InMemory.LogFileName.
    /// </summary>
    internal class EtlSession : CsvSession
    {
        /// <summary>
        /// Once the queue passes this count, the oldest record is dropped, so the 10001st record
        /// evicts the first.
        /// </summary>
        private const int InMemoryCount = 10000;
        private readonly Queue<TraceRecord> _latest = new Queue<TraceRecord>();
        private StreamWriter _log;

        public EtlSession(ICdfCaptureService service, TraceModule traceModule)
            : base(service, traceModule)
        {
        }

        public override bool CanRotate => false;

        public override void Flush()
        {
            lock (_latest)
            {
                _log?.Flush();
                // Rewrites the whole in-memory file each time, from a snapshot taken under the
                // lock.
                File.WriteAllLines(FileName("CdfAutoLog.InMemory.LogFileName"), _latest.Select(record => record.ToString()));
            }
        }

        public override void Stop()
        {
            base.Stop();
            lock (_latest)
            {
                _log?.Dispose();
                // Cleared so that a later Capture opens a new writer instead of using the disposed
                // one.
                _log = null;
            }
        }

        protected override void Capture(TraceRecord record)
        {
            lock (_latest)
            {
                _log = _log ?? new StreamWriter(FileName("CdfAutoLog.LogFileName"), true);
                _log.WriteLine(record);
                _latest.Enqueue(record);
                if (_latest.Count > InMemoryCount)
                {
                    _latest.Dequeue();
                }
            }
        }

        private static string FileName(string setting)
        {
            string fileName = ConfigurationManager.AppSettings[setting];
            // Creates the setting's folder if it is missing; a relative path resolves against the
            // current directory. This runs on every Flush and whenever the writer is opened.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            return fileName;
        }
    }
}
