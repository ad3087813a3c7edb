// Stand-in for the maker's fiscalisation library, which can't be had: the management of fiscal
// clients, over the configuration provider and the cloud.
using Microsoft.Extensions.Logging;
using NorleZo.Common;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model.ClientStatus;

namespace NorleZo.Fiscalisation
{
    public class FiscalModuleManagement
    {
        private readonly ConfigurationProviderBase configurationProvider;
        private readonly CloudService cloudService = new CloudService();

        /// <summary>
        /// The logger, the status reporter, the cloud address and the proxy are not used by the
        /// stand-in cloud.
        /// </summary>
        public FiscalModuleManagement(ILogger logger, ConfigurationProviderBase configurationProvider, IClientStatusReporter clientStatusReporter, string cloudAddress, ProxyConfiguration? proxyConfiguration)
        {
            this.configurationProvider = configurationProvider;
        }

        public Guid CreateClientByCloud(CompanyIdentification companyIdentification, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
            => CreateClient(cloudService.GetClientConfiguration(companyIdentification, cloudApiKey, cloudApiSecret), storeNumber, terminalNumber);

        public Guid CreateClientByCloud(Guid licenseConsumerId, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
            => CreateClient(cloudService.GetClientConfiguration(licenseConsumerId, cloudApiKey, cloudApiSecret), storeNumber, terminalNumber);

        public bool ClientExists(Guid uniqueClientId) => GetClient(uniqueClientId) != null;

        public FiscalClient? GetClient(Guid uniqueClientId) => configurationProvider.GetClient(uniqueClientId);

        public List<FiscalClient> GetClients() => configurationProvider.GetClients();

        public void UpdateClient(FiscalClient client, string cloudApiKey, string cloudApiSecret) => configurationProvider.SaveClient(client);

        public void DeleteClient(Guid uniqueClientId) => configurationProvider.DeleteClient(uniqueClientId);

        /// <summary>
        /// Reloads the licence consumer's data from the cloud into the client.
        /// </summary>
        public FiscalClient UpdateClientByCloud(Guid uniqueClientId, string cloudApiKey, string cloudApiSecret)
        {
            var client = GetClient(uniqueClientId) ?? throw new KeyNotFoundException($"Fiscal client with id {uniqueClientId} does not exist.");
            return TakeOver(client, cloudService.GetClientConfiguration(client.LicenseConsumerId, cloudApiKey, cloudApiSecret), client.StoreNumber, client.TerminalNumber);
        }

        /// <summary>
        /// Moves the client to another licence consumer, store and terminal.
        /// </summary>
        public void MoveClientToCloud(Guid uniqueClientId, Guid licenseConsumerId, string storeNumber, string terminalNumber, string cloudApiKey, string cloudApiSecret)
        {
            var client = GetClient(uniqueClientId) ?? throw new KeyNotFoundException($"Fiscal client with id {uniqueClientId} does not exist.");
            TakeOver(client, cloudService.GetClientConfiguration(licenseConsumerId, cloudApiKey, cloudApiSecret), storeNumber, terminalNumber);
        }

        private Guid CreateClient(FiscalClient licenseConsumer, string storeNumber, string terminalNumber)
            => TakeOver(new FiscalClient { UniqueClientId = Guid.NewGuid(), FiscalClientState = FiscalClientState.NotInitialized }, licenseConsumer, storeNumber, terminalNumber).UniqueClientId;

        /// <summary>
        /// Gives the client the licence consumer's id, identifications and country, and the store and
        /// terminal, and stores it.
        /// </summary>
        private FiscalClient TakeOver(FiscalClient client, FiscalClient licenseConsumer, string? storeNumber, string? terminalNumber)
        {
            client.LicenseConsumerId = licenseConsumer.LicenseConsumerId;
            client.CompanyIdentification = licenseConsumer.CompanyIdentification;
            client.FiscalCountry = licenseConsumer.FiscalCountry;
            client.StoreNumber = storeNumber;
            client.TerminalNumber = terminalNumber;
            configurationProvider.SaveClient(client);
            return client;
        }
    }
}
