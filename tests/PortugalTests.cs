/*
 * Exports a SAF-T audit file for a Portuguese client, unpacks the zipped XML to check its content,
 * then edits and re-zips it to see the service's validator report each broken rule. The export
 * books three receipts of 2.5 around midnight UTC before the export day. Portugal is one hour
 * ahead of UTC in summer, so only the last two fall inside the day. A client of another country is
 * refused.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace NorleZo.FiscalService.Tests
{
    public class PortugalTests : IClassFixture<Service>
    {
        private readonly Service service;

        public PortugalTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// The export of 2 July 2026 of a client with documents booked on either side of its start in
        /// Portugal's summer time.
        /// </summary>
        private async Task<byte[]> Export()
        {
            // Receipts get numbers 2, 3 and 4 in order. 22:30 UTC is 23:30 in Portugal, still the
            // previous day, while 23:30 UTC is already 00:30 of the export day.
            var clientId = await service.CreateInitializedClient();
            foreach (var bookDate in new[] { "2026-07-01T22:30:00Z", "2026-07-01T23:30:00Z", "2026-07-02T12:00:00Z" })
            {
                await service.Json(HttpMethod.Post, "transactions/storeDocument", Service.Receipt(clientId, 2.5m, bookDate: DateTimeOffset.Parse(bookDate)));
            }
            // isDaily asks for a single day spanning the whole local day, and the export comes
            // back as a zip.
            var response = await service.Send(HttpMethod.Get, $"management/portugal/{clientId}/saft?userId=u7&fromDate=2026-07-02T00:00:00&tillDate=2026-07-02T23:59:59&isDaily=true");
            Assert.True(response.IsSuccessStatusCode);
            return await response.Content.ReadAsByteArrayAsync();
        }

        private static XDocument AuditFile(byte[] zip)
        {
            // The export must hold exactly one entry, the audit file's XML.
            using var archive = new ZipArchive(new MemoryStream(zip));
            using var xml = archive.Entries.Single().Open();
            return XDocument.Load(xml);
        }

        private static byte[] Zip(XDocument auditFile)
        {
            // The archive is disposed before the stream is read, because ZipArchive writes its
            // central directory only on disposal.
            var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            using (var xml = archive.CreateEntry("saft.xml").Open())
            {
                auditFile.Save(xml);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Posts the zip as the form field zipFile and keeps the text of each error found.
        /// </summary>
        private async Task<List<string>> Validate(byte[] file)
            => (await service.Json(HttpMethod.Post, "management/portugal/saft/validate", new MultipartFormDataContent { { new ByteArrayContent(file), "zipFile", "saft.zip" } })).Select(e => (string)e["text"]!).ToList();

        [Fact]
        public async Task ExportSaftHoldsTheDocumentsOfThePeriodInPortugalsTime()
        {
            var auditFile = AuditFile(await Export());

            Assert.Equal("PT501234567", auditFile.Descendants("CompanyID").Single().Value);
            Assert.Equal("u7", auditFile.Descendants("UserID").Single().Value);
            // Receipts 3 and 4 become the two invoices, 2.5 each, giving a total credit of 5, and
            // each one carries a non-empty hash.
            Assert.Equal(new[] { "3", "4" }, auditFile.Descendants("InvoiceNo").Select(n => n.Value));
            Assert.Equal(5m, (decimal)auditFile.Descendants("TotalCredit").Single());
            Assert.All(auditFile.Descendants("Hash"), hash => Assert.NotEmpty(hash.Value));
        }

        [Fact]
        public async Task ValidateSaftReportsBrokenRules()
        {
            var auditFile = AuditFile(await Export());
            // The untouched export passes. A total credit of 7.5 instead of 5 and an invoice date
            // after the period each give one error, and bytes that are not a zip give exactly one.
            Assert.Empty(await Validate(Zip(auditFile)));

            auditFile.Descendants("TotalCredit").Single().Value = "7.5";
            auditFile.Descendants("InvoiceDate").First().Value = "2026-07-03";

            var errors = await Validate(Zip(auditFile));
            Assert.Equal(2, errors.Count);
            Assert.Contains(errors, e => e.StartsWith("TotalCredit"));
            Assert.Contains(errors, e => e.Contains("outside the period"));
            Assert.Single(await Validate(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public async Task ExportSaftRefusesAClientThatIsNotPortuguese()
        {
            // The other consumer's clients are Austrian, and the failure text names
            // KeyNotFoundException.
            var response = await service.Send(HttpMethod.Get, $"management/portugal/{await service.CreateClient(Service.OtherConsumer)}/saft?userId=u7&fromDate=2026-07-02&tillDate=2026-07-03&isDaily=false");

            Assert.Contains("KeyNotFoundException", await response.Content.ReadAsStringAsync());
        }
    }
}
