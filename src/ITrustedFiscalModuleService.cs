/*
 * Declares operations to resolve, update and restart fiscal modules by unique client id, with
 * optional cloud credentials.
 */
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.FiscalService.Base
{
    public interface ITrustedFiscalModuleService
    {
        /// <summary>
        /// The transactions controller resolves a module here on each request before delegating to
        /// it.
        /// </summary>
        TrustedFiscalModule GetTrustedFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool moveToCloud = false);
        void UpdateClient(FiscalClient client, string cloudApiKey = "", string cloudApiSecret = "");
        void RestartFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool isConfigurationPush = false);
    }
}
