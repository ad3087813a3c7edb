// Stand-in for the maker's fiscalisation library, which can't be had: the debug info of a fiscal
// module, as name/value pairs and as a zip.
using System.IO.Compression;
using Newtonsoft.Json;
using NorleZo.Fiscalisation.Configuration;

namespace NorleZo.Fiscalisation
{
    public static class DebugInfoWriter
    {
        public record DebugInfoModel(string Name, string Value);

        /// <summary>
        /// Writes the debug info, under the identifier, and the client's configuration as a zip; the
        /// stream stays open, positioned at its end.
        /// </summary>
        public static void Write(Stream stream, string identifierId, List<DebugInfoModel> debugInfoModels, FiscalClient fiscalClient)
        {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
            foreach (var (name, content) in new (string, object)[] { ($"debugInfo_{identifierId}.json", debugInfoModels), ("fiscalClient.json", fiscalClient) })
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(JsonConvert.SerializeObject(content, Formatting.Indented));
            }
        }
    }
}
