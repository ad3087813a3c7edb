/*
 * Gives routing a concrete, non-abstract controller for the management routes, which ASP.NET Core
 * only discovers on non-abstract classes; it adds no behaviour of its own.
 */
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model.ClientStatus;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Serves the management routes of the abstract ManagementController.
    /// </summary>
    public class FiscalManagementController : ManagementController
    {
        /// <summary>
        /// Every dependency comes from dependency injection and passes unchanged to the base; the
        /// logger is typed on ManagementController, so entries use that category.
        /// </summary>
        public FiscalManagementController(ILogger<ManagementController> logger, ConfigurationProviderBase configurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings, CloudService cloudService, IClientStatusReporter clientStatusReporter)
            : base(logger, configurationProvider, fiscalModuleCache, appSettings, cloudService, clientStatusReporter)
        {
        }
    }
}
