using Microsoft.AspNetCore.Mvc;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// The base of the API controllers: holds the module service and finds a client's module
    /// implementation.
    /// </summary>
    public abstract class BaseController : ControllerBase
    {
        protected BaseController(ILogger logger, ITrustedFiscalModuleService fiscalModuleCache)
        {
            FiscalModuleCache = fiscalModuleCache ?? throw new ArgumentNullException(nameof(fiscalModuleCache));
        }

        protected ITrustedFiscalModuleService FiscalModuleCache { get; }

        /// <summary>
        /// True when the client's module has a module implementation of type T, which is handed out.
        /// </summary>
        protected bool GetFiscalModuleImplementation<T>(Guid clientId, out T module) where T : class
        {
            module = (FiscalModuleCache.GetTrustedFiscalModule(clientId)?.ModulImplementation as T)!;
            return module != null;
        }
    }
}
