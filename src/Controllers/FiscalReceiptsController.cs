namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Serves the receipt routes of the abstract ReceiptsController.
    /// </summary>
    public class FiscalReceiptsController : ReceiptsController
    {
        public FiscalReceiptsController(ILogger<ReceiptsController> logger, ITrustedFiscalModuleService fiscalModuleCache)
            : base(logger, fiscalModuleCache)
        {
        }
    }
}
