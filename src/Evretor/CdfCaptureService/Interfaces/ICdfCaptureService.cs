using Obrotro.Evretor.CdfCapture.Service.Utils;

namespace Obrotro.Evretor.CdfCapture.Service.Interfaces
{
    /// <summary>
    /// What a capture session reads of the service that runs it.
    /// </summary>
    public interface ICdfCaptureService
    {
        SiteIds SiteId { get; }
    }
}
