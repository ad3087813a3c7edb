/*
 * Gives authorized payment routes under /api/v1/payment a controller that only passes its logger
 * and module service to the base class and declares no actions.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Fiscalisation;

namespace NorleZo.FiscalService.Base.Controllers
{
    [Route("/api/v1/payment")]
    [Authorize]
    public class PaymentController : BaseController
    {
        public PaymentController(ILogger<PaymentController> logger, ITrustedFiscalModuleService fiscalModuleCache) : base(logger, fiscalModuleCache)
        {}
    }
}
