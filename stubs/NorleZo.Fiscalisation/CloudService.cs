// Stand-in for the maker's cloud, a server that can't be had: it knows the licence consumers listed
// in licenseConsumers.json beside it, accepts any non-empty API key and secret, answers a client
// configuration for a known consumer and issues self-signed certificates.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.Fiscalisation.Cloud
{
    public class CloudService
    {
        /// <summary>
        /// The client configuration of the licence consumer that holds the identification.
        /// </summary>
        public FiscalClient GetClientConfiguration(CompanyIdentification companyIdentification, string cloudApiKey, string cloudApiSecret)
            => FindLicenseConsumer(c => c.CompanyIdentification.Any(i => i.Type == companyIdentification.Type && i.Identification == companyIdentification.Identification), cloudApiKey, cloudApiSecret);

        public FiscalClient GetClientConfiguration(Guid licenseConsumerId, string cloudApiKey, string cloudApiSecret)
            => FindLicenseConsumer(c => c.LicenseConsumerId == licenseConsumerId, cloudApiKey, cloudApiSecret);

        /// <summary>
        /// Issues a self-signed certificate, as a PFX under the password.
        /// </summary>
        public byte[] DownloadCertificate(string name, string password, string cloudApiKey, string cloudApiSecret)
        {
            Authenticate(cloudApiKey, cloudApiSecret);
            using var key = ECDsa.Create();
            var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddYears(1));
            return certificate.Export(X509ContentType.Pfx, password);
        }

        private static FiscalClient FindLicenseConsumer(Func<FiscalClient, bool> predicate, string cloudApiKey, string cloudApiSecret)
        {
            Authenticate(cloudApiKey, cloudApiSecret);
            var consumers = JsonConvert.DeserializeObject<List<FiscalClient>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "licenseConsumers.json")))!;
            return consumers.FirstOrDefault(predicate) ?? throw new KeyNotFoundException("The cloud knows no such licence consumer.");
        }

        private static void Authenticate(string cloudApiKey, string cloudApiSecret)
        {
            if (string.IsNullOrEmpty(cloudApiKey) || string.IsNullOrEmpty(cloudApiSecret)) throw new UnauthorizedAccessException("The cloud refuses empty credentials.");
        }
    }
}
