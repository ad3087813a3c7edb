using NorleZo.Common;

namespace NorleZo.FiscalService.Base
{
    /// <summary>
    /// The service's settings, bound from configuration; the proxy from its ProxyConfiguration section.
    /// </summary>
    public class AppSettings : IAppSettings
    {
        public ProxyConfiguration ProxyConfiguration { get; set; } = new ProxyConfiguration();
    }
}
