/*
 * Keeps a lazily built TrustedFiscalModule for each client id and rebuilds it on demand. Every
 * lookup asks the configuration provider first, so a client removed there also loses its cached
 * module. Updating a client saves it and then restarts its module, which drops the cached one and
 * builds a fresh one from the stored client.
 */
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.FiscalService.Base
{
    /// <summary>
    /// Keeps one fiscal module per client id, made from the client stored by the configuration
    /// provider on first use.
    /// </summary>
    public class TrustedFiscalModuleService : ITrustedFiscalModuleService
    {
        private readonly ConfigurationProviderBase configurationProvider;
        /// <summary>
        /// Guarded by locking the dictionary itself; every read and write of it happens inside that
        /// lock.
        /// </summary>
        private readonly Dictionary<Guid, TrustedFiscalModule> modules = new Dictionary<Guid, TrustedFiscalModule>();

        public TrustedFiscalModuleService(ConfigurationProviderBase configurationProvider)
        {
            this.configurationProvider = configurationProvider ?? throw new ArgumentNullException(nameof(configurationProvider));
        }

        /// <summary>
        /// Null when the provider holds no such client; a non-empty key and secret become the
        /// module's cloud credentials.
        /// </summary>
        public TrustedFiscalModule GetTrustedFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool moveToCloud = false)
        {
            lock (modules)
            {
                // Looked up even when a module is cached, so a client deleted from the provider is
                // evicted here and yields null.
                var client = configurationProvider.GetClient(uniqueClientId);
                if (client == null)
                {
                    modules.Remove(uniqueClientId);
                    return null!;
                }
                if (!modules.TryGetValue(uniqueClientId, out var module))
                {
                    modules[uniqueClientId] = module = new TrustedFiscalModule(client, configurationProvider);
                }
                // Credentials are applied to a cached module as well, but only when both are
                // non-empty; otherwise the module keeps what it had.
                if (!string.IsNullOrEmpty(cloudApiKey) && !string.IsNullOrEmpty(cloudApiSecret))
                {
                    module.SetCloudCredentials(cloudApiKey, cloudApiSecret);
                }
                return module;
            }
        }

        public void UpdateClient(FiscalClient client, string cloudApiKey = "", string cloudApiSecret = "")
        {
            // Saving first makes the rebuilt module start from the client just stored.
            configurationProvider.SaveClient(client);
            RestartFiscalModule(client.UniqueClientId, cloudApiKey, cloudApiSecret);
        }

        public void RestartFiscalModule(Guid uniqueClientId, string cloudApiKey = "", string cloudApiSecret = "", bool isConfigurationPush = false)
        {
            // Monitor locks are reentrant, so the nested lock in GetTrustedFiscalModule does not
            // deadlock; holding it across both steps keeps another lookup from slipping between
            // removal and rebuild.
            lock (modules)
            {
                modules.Remove(uniqueClientId);
                GetTrustedFiscalModule(uniqueClientId, cloudApiKey, cloudApiSecret);
            }
        }
    }
}
