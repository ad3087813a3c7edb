// Stand-in for the maker's licence server, which can't be had: it always refuses. It issues no
// licence key and accepts none.
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.Fiscalisation.Licensing
{
    public static class LicenseServer
    {
        /// <summary>
        /// Asks for the client's licence key; the stand-in issues none and answers an empty key.
        /// </summary>
        public static string RequestLicenseKey(FiscalClient client, string cloudApiKey, string cloudApiSecret) => "";

        /// <summary>
        /// Whether the licence key holds the licence; the stand-in accepts no key.
        /// </summary>
        public static bool AcceptsLicense(string? licenseKey, string licenseId) => false;
    }
}
