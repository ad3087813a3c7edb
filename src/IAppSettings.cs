/*
 * Declares application settings that expose a read-write proxy configuration.
 */
using NorleZo.Common;

namespace NorleZo.FiscalService.Base
{
    public interface IAppSettings
    {
        ProxyConfiguration ProxyConfiguration { get; set; }
    }
}
