// Stand-in for the maker's fiscalisation library, which can't be had: the client configuration and
// the provider that keeps it in the data folder.
using Newtonsoft.Json;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation.Licensing;

namespace NorleZo.Fiscalisation.Configuration
{
    public enum FiscalClientState
    {
        NotInitialized,
        Initialized,
        Disabled
    }

    public class CompanyIdentification
    {
        public enum IdentificationType
        {
            CommercialCode
        }

        public IdentificationType Type { get; set; }
        public string? Identification { get; set; }
    }

    public class FiscalClient
    {
        public Guid UniqueClientId { get; set; }
        public Guid LicenseConsumerId { get; set; }
        public string? StoreNumber { get; set; }
        public string? TerminalNumber { get; set; }
        public List<CompanyIdentification> CompanyIdentification { get; set; } = new List<CompanyIdentification>();
        public FiscalClientState FiscalClientState { get; set; }
        public string? LicenseKey { get; set; }
        /// <summary>
        /// ISO code of the country whose fiscal rules apply; it picks the module implementation.
        /// </summary>
        public string? FiscalCountry { get; set; }
        public string? GlobalShortId { get; set; }

        /// <summary>
        /// Basic checks of the client's fields; the two switches are off at every caller.
        /// </summary>
        public List<ValidationError> Validate(bool validateManagedClient, bool validateClient)
        {
            var errors = new List<ValidationError>();
            void Check(bool valid, string field)
            {
                if (!valid) errors.Add(new ValidationError(ErrorLevel.Error, $"{field} is missing.", field));
            }
            Check(UniqueClientId != Guid.Empty, nameof(UniqueClientId));
            Check(LicenseConsumerId != Guid.Empty, nameof(LicenseConsumerId));
            Check(!string.IsNullOrEmpty(StoreNumber), nameof(StoreNumber));
            Check(!string.IsNullOrEmpty(TerminalNumber), nameof(TerminalNumber));
            Check(CompanyIdentification.Count > 0 && CompanyIdentification.All(c => !string.IsNullOrEmpty(c.Identification)), nameof(CompanyIdentification));
            Check(!string.IsNullOrEmpty(FiscalCountry), nameof(FiscalCountry));
            return errors;
        }

        public bool HasLicense(string licenseId) => LicenseServer.AcceptsLicense(LicenseKey, licenseId);

        public bool HasAccessLicense(string accessLicenseId) => LicenseServer.AcceptsLicense(LicenseKey, accessLicenseId);
    }

    public abstract class ConfigurationProviderBase
    {
        /// <summary>
        /// The folder under which each client's documents, audit log, receipts and certificates are kept.
        /// </summary>
        public abstract string DataFolder { get; }

        public abstract List<FiscalClient> GetClients();

        public abstract void SaveClient(FiscalClient client);

        public abstract void DeleteClient(Guid uniqueClientId);

        public FiscalClient? GetClient(Guid uniqueClientId) => GetClients().FirstOrDefault(c => c.UniqueClientId == uniqueClientId);
    }

    /// <summary>
    /// Keeps every client in clients.json in the data folder and hands out the same instances, so a
    /// change made through one holder is seen by all.
    /// </summary>
    public class FileClientConfigurationProvider : ConfigurationProviderBase
    {
        private readonly string file;
        private readonly List<FiscalClient> clients;

        public FileClientConfigurationProvider(string dataFolder)
        {
            if (string.IsNullOrEmpty(dataFolder)) throw new ArgumentNullException(nameof(dataFolder));
            DataFolder = Directory.CreateDirectory(dataFolder).FullName;
            file = Path.Combine(DataFolder, "clients.json");
            clients = File.Exists(file) ? JsonConvert.DeserializeObject<List<FiscalClient>>(File.ReadAllText(file))! : new List<FiscalClient>();
        }

        public override string DataFolder { get; }

        public override List<FiscalClient> GetClients()
        {
            lock (clients) return clients.ToList();
        }

        public override void SaveClient(FiscalClient client)
        {
            lock (clients)
            {
                if (!clients.Contains(client))
                {
                    clients.RemoveAll(c => c.UniqueClientId == client.UniqueClientId);
                    clients.Add(client);
                }
                Save();
            }
        }

        public override void DeleteClient(Guid uniqueClientId)
        {
            lock (clients)
            {
                clients.RemoveAll(c => c.UniqueClientId == uniqueClientId);
                Save();
            }
        }

        private void Save() => File.WriteAllText(file, JsonConvert.SerializeObject(clients, Formatting.Indented));
    }
}
