// Stand-in for the maker's fiscalisation library, which can't be had: what a fiscal module shares
// with its country implementation.
using System.Security.Cryptography.X509Certificates;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Storage;

namespace NorleZo.Fiscalisation.Implementation
{
    /// <summary>
    /// The client, its storage, its printer, its cloud credentials and its certificates.
    /// </summary>
    public abstract class TrustedFiscalModuleBase
    {
        protected TrustedFiscalModuleBase(FiscalClient fiscalClient, FiscalStorageProvider fiscalStorageProvider, PrinterDevice printer)
        {
            FiscalClient = fiscalClient;
            FiscalStorageProvider = fiscalStorageProvider;
            Printer = printer;
        }

        public FiscalClient FiscalClient { get; }

        public FiscalStorageProvider FiscalStorageProvider { get; }

        protected PrinterDevice Printer { get; }

        public string CloudApiKey { get; set; } = "";

        public string CloudApiSecret { get; set; } = "";

        public PaperState PrinterPaperState() => Printer.PaperState;

        /// <summary>
        /// Stores the PFX under certificateId, else under its own name; one already stored under that
        /// name is replaced only when overwrite is set.
        /// </summary>
        public void StoreExternalCertificate(Stream pfxStream, string password, bool overwrite, string? certificateId)
        {
            using var memory = new MemoryStream();
            pfxStream.CopyTo(memory);
            using var certificate = X509CertificateLoader.LoadPkcs12(memory.ToArray(), password);
            var name = certificateId ?? certificate.GetNameInfo(X509NameType.SimpleName, false);
            var file = Path.Combine(FiscalStorageProvider.GetFolder("certificates"), name + ".pfx");
            if (File.Exists(file) && !overwrite) throw new InvalidOperationException($"Certificate {name} is already stored.");
            File.WriteAllBytes(file, memory.ToArray());
        }

        /// <summary>
        /// Gets a certificate from the cloud, named certificateName or else after the client, and
        /// stores it.
        /// </summary>
        public void DownloadExternalCertificate(string? certificateName, bool overwrite, string certificatePassword)
        {
            var pfx = new CloudService().DownloadCertificate(certificateName ?? FiscalClient.UniqueClientId.ToString(), certificatePassword, CloudApiKey, CloudApiSecret);
            StoreExternalCertificate(new MemoryStream(pfx), certificatePassword, overwrite, certificateName);
        }
    }
}
