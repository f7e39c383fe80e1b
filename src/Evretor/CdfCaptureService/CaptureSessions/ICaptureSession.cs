using System;

namespace Obrotro.Evretor.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// A CDF capture that <see cref="CdfCaptureService"/> runs.
    /// </summary>
    public interface ICaptureSession : IDisposable
    {
        bool CanFlush { get; }
        bool CanRotate { get; }
        bool CanApplyConfig { get; }
        bool CanStop { get; }

        /// <summary>
        /// Starts capturing, then calls <paramref name="started"/>.
        /// </summary>
        void OnStart(Action started);

        void OnStop();

        void Flush();

        void Rotate();

        /// <summary>
        /// Enables the providers of TraceProviders.json; unless <paramref name="initial"/>, first makes a non-empty TraceProviders.new.json the new TraceProviders.json.
        /// </summary>
        void ApplyConfig(bool initial);

        void Stop();
    }
}
