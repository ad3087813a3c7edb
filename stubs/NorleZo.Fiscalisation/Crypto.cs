// Stand-in for the maker's fiscalisation library, which can't be had: the signing of documents and
// audit log entries.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace NorleZo.Fiscalisation.Crypto
{
    public static class HashChain
    {
        /// <summary>
        /// The base64 SHA-256 hash of the previous signature followed by the data as JSON, so each
        /// signature depends on all before it.
        /// </summary>
        public static string Sign(string? previousSignature, object data)
            => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(previousSignature + JsonConvert.SerializeObject(data))));
    }
}
