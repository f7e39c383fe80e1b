namespace Obrotro.Evretor.CdfCapture.Service.Utils
{
    /// <summary>
    /// The custom commands that <see cref="CdfCaptureService"/> takes.
    /// </summary>
    public enum ServiceCommands
    {
        None = 0,
        Flush = 128,
        Rotate = 129,
        ApplyConfig = 130,
        Stop = 131
    }

    /// <summary>
    /// The sites that the service captures on (App.config's "Site").
    /// </summary>
    public enum SiteIds
    {
        Unknown,
        Other,
        Lbm,
        Connector,
        Ddc,
        Vda
    }
}
