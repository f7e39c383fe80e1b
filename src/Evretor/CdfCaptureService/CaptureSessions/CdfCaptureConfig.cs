using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Obrotro.Evretor.CdfCapture.Service.CaptureSessions
{
    /// <summary>
    /// TraceProviders.json: the trace providers that the service knows.
    /// </summary>
    [DataContract]
    public class CdfCaptureConfig
    {
        [DataMember]
        public List<TraceProviderSetting> Providers { get; set; }
    }

    /// <summary>
    /// A trace provider (a trace module) of TraceProviders.json, captured when <see cref="Capture"/> is set.
    /// </summary>
    [DataContract]
    public class TraceProviderSetting
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Guid { get; set; }

        [DataMember]
        public bool Capture { get; set; }
    }
}
