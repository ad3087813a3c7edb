/*
 * Checks, over HTTP, how PFX certificates are stored and downloaded, how receipt files are
 * uploaded, and the debug counters and the debug export. Certificates and receipts end up as files
 * in the client's folder under the fixture's DataFolder. The tests check them either on disk
 * directly or through the counts that the debugInfo endpoint reports, which come from counting
 * files in those folders.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;

namespace NorleZo.FiscalService.Tests
{
    public class CertificateReceiptAndDebugTests : IClassFixture<Service>
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Put = HttpMethod.Put, Post = HttpMethod.Post;
        private readonly Service service;

        public CertificateReceiptAndDebugTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// Every call makes a new key but always with the same subject, "Till Signing", and always
        /// exports with the password "pw123"; the header carries the given password, so
        /// Pfx("wrong") cannot be opened. The key is disposed only after the export.
        /// </summary>
        private static MultipartFormDataContent Pfx(string password)
        {
            using var key = RSA.Create(2048);
            using var certificate = new CertificateRequest("CN=Till Signing", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            var content = new MultipartFormDataContent { { new ByteArrayContent(certificate.Export(X509ContentType.Pfx, "pw123")), "pfxFile", "till.pfx" } };
            content.Headers.Add("pfxPassword", password);
            return content;
        }

        /// <summary>
        /// Sends the receipt as the "file" part, and adds a "receiptMetaData" part only when one is
        /// given.
        /// </summary>
        private static MultipartFormDataContent File(string text, string? receiptMetaData = null)
        {
            var content = new MultipartFormDataContent { { new StringContent(text), "file", "receipt.txt" } };
            if (receiptMetaData != null) content.Add(new StringContent(receiptMetaData), "receiptMetaData");
            return content;
        }

        /// <summary>
        /// Turns the list of name and value pairs into a dictionary, so each counter can be read by
        /// its name.
        /// </summary>
        private async Task<Dictionary<string, string>> DebugInfo(Guid clientId)
            => (await service.Json(Get, $"management/debug/{clientId}/debugInfo")).ToDictionary(d => (string)d["name"]!, d => (string)d["value"]!);

        [Fact]
        public async Task StoreCertificate()
        {
            var clientId = await service.CreateClient();
            var path = $"management/clients/{clientId}/certificate";

            Assert.False((await service.Send(Post, path, Pfx("wrong"))).IsSuccessStatusCode);
            await service.Json(Post, path, Pfx("pw123"));
            // Without certificateId the file is named after the subject, so a second upload with
            // the same subject collides unless overwrite is set.
            Assert.False((await service.Send(Post, path, Pfx("pw123"))).IsSuccessStatusCode);
            // Overwrite replaces the same file, and certificateId "second" adds a new one, so two
            // files remain in the end.
            await service.Json(Post, path + "?overwrite=true", Pfx("pw123"));
            await service.Json(Post, path + "?certificateId=second", Pfx("pw123"));

            Assert.Equal("2", (await DebugInfo(clientId))["Certificates"]);
        }

        [Fact]
        public async Task DownloadCertificateFromTheCloud()
        {
            var clientId = await service.CreateClient();
            // Before any cloud credentials are set the download is expected to fail.
            Assert.False((await service.Send(Put, $"management/clients/{clientId}/certificate?certificateName=cloud")).IsSuccessStatusCode);

            // The API key travels in the query and the secret travels as the body.
            await service.Json(Post, $"management/cloud/connect?clientId={clientId}&cloudApiKey=key", "secret");
            // The certificate name is also used as the stored file's name, so exactly one file
            // results.
            await service.Json(Put, $"management/clients/{clientId}/certificate?certificateName=cloud");

            Assert.Equal("1", (await DebugInfo(clientId))["Certificates"]);
        }

        [Fact]
        public async Task UploadReceiptWithMetaData()
        {
            var clientId = await service.CreateClient();

            var receiptId = (string?)await service.Json(Post, $"receipts/{clientId}", File("receipt one", "{\"fileName\":\"one.txt\"}"));

            // The receipt is stored under its returned id, with no extension, in the client's
            // receipts folder.
            Assert.Equal("receipt one", await System.IO.File.ReadAllTextAsync(Path.Combine(service.DataFolder, clientId.ToString(), "receipts", receiptId!)));
        }

        [Fact]
        public async Task UploadReceiptForAStoredDocument()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            await service.Json(Post, "transactions/storeDocument", receipt);

            // An unknown document guid is refused, because a receipt can only be tied to a stored
            // document.
            Assert.False((await service.Send(Post, $"receipts/{clientId}/{Guid.NewGuid()}", File("x"))).IsSuccessStatusCode);
            var receiptId = (string?)await service.Json(Post, $"receipts/{clientId}/{receipt["documentGuid"]}", File("receipt two"));

            // The metadata is written with default Newtonsoft naming, so its properties are
            // PascalCase, unlike the camelCase API responses.
            var metaData = JObject.Parse(await System.IO.File.ReadAllTextAsync(Path.Combine(service.DataFolder, clientId.ToString(), "receipts", receiptId + ".json")));
            Assert.Equal((string?)receipt["documentGuid"], (string?)metaData["DocumentGuid"]);
        }

        [Fact]
        public async Task DebugInfoCountsFollowTheModule()
        {
            var clientId = await service.CreateInitializedClient();
            var before = await DebugInfo(clientId);
            // An initialized client already holds its start document; the receipts and
            // certificates folders are made on the first count, so both start at 0.
            Assert.Equal(("1", "0", "0"), (before["Documents"], before["Receipts"], before["Certificates"]));

            // These amounts are expected to fail validation, so the document is still stored and
            // numbered but counts as an error document.
            await service.Json(Post, "transactions/storeDocument", Service.Receipt(clientId, 2m, 1m));
            // Receipts are counted by their .json metadata files, so even "{}" counts as one
            // receipt.
            await service.Json(Post, $"receipts/{clientId}", File("r", "{}"));
            await service.Json(Post, $"management/clients/{clientId}/certificate", Pfx("pw123"));

            var after = await DebugInfo(clientId);
            // With no documents stored, the next number is 0 + 1, so the start document got 1 and
            // the receipt got 2.
            Assert.Equal(("2", "1", "1", "1", "2"), (after["Documents"], after["ErrorDocuments"], after["Receipts"], after["Certificates"], after["LastFiscalDocumentNr"]));
        }

        [Fact]
        public async Task ExportDebugInfoAsZip()
        {
            var clientId = await service.CreateClient();

            var response = await service.Send(Get, $"management/debug/{clientId}/exportDebugInfo?identifierId=A1");

            // The zip file name and its debugInfo entry both carry the identifier, and the client
            // entry keeps PascalCase property names.
            Assert.Equal("Debug_Info_A1.zip", response.Content.Headers.ContentDisposition!.FileName);
            using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
            using var client = new StreamReader(zip.GetEntry("fiscalClient.json")!.Open());
            Assert.Equal(clientId, JObject.Parse(await client.ReadToEndAsync())["UniqueClientId"]!.ToObject<Guid>());
            Assert.NotNull(zip.GetEntry("debugInfo_A1.json"));
        }
    }
}
