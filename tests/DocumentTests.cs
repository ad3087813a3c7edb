/*
 * Drives the service's transaction and decommission endpoints over HTTP through the shared Service
 * fixture, checking how documents are numbered, signed, reserved, cancelled, reverted, reprinted,
 * validated and looked up. Most tests first create and initialize a fresh client, so the first
 * receipt stored after that gets fiscal document number 2. Requests go through Service.Json, which
 * fails the test on any non-success status. Service.Send is used where a refusal or a status code
 * is itself under test. The last test starts its own services over one data folder to check that
 * data persists.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace NorleZo.FiscalService.Tests
{
    public class DocumentTests : IClassFixture<Service>
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Put = HttpMethod.Put, Post = HttpMethod.Post;
        /// <summary>
        /// xUnit builds one instance per test class and shares it across all of that class's tests,
        /// so each test makes its own client and its counters and lists start fresh.
        /// </summary>
        private readonly Service service;

        public DocumentTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// Posts a document for storing and fails the test unless the service accepts it, returning
        /// the service's JSON response.
        /// </summary>
        private Task<JToken> Store(JObject document) => service.Json(Post, "transactions/storeDocument", document);

        [Fact]
        public async Task StartDocumentIsANullReceiptOfTheClient()
        {
            var clientId = await service.CreateClient();

            // The client is only created, not initialized. Its start document is requested with a
            // bookDate that has no offset.
            var start = await service.Json(Get, $"transactions/document/{clientId}/start?bookDate=2026-12-01T08:00:00");

            Assert.Equal(clientId, start["uniqueClientId"]!.ToObject<Guid>());
            Assert.Equal(0, (int)start["documentType"]!);
            // The service answers with an offset, and converted to local time the value must be
            // the 8:00 that was sent.
            Assert.Equal(new DateTime(2026, 12, 1, 8, 0, 0), start["bookDate"]!.ToObject<DateTimeOffset>().LocalDateTime);
        }

        [Fact]
        public async Task DecommissionStoresTheEndDocumentOnce()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            // A plain Receipt with positions is refused as a decommission document. It is accepted
            // only after it becomes a NullReceipt with empty positions and payments.
            Assert.False((await service.Send(Post, "management/clients/decommission", receipt)).IsSuccessStatusCode);
            receipt["documentType"] = "NullReceipt";
            receipt["positions"] = receipt["payments"] = new JArray();

            // The end document is numbered 2, the first number after initialization, and the
            // client's state becomes 2.
            Assert.Equal(2, (int)(await service.Json(Post, "management/clients/decommission", receipt))["fiscalDocumentNr"]!);
            Assert.Equal(2, (int)(await service.Json(Get, $"management/clients/{clientId}"))["fiscalClientState"]!);
            // A fresh guid makes this a distinct document, so the refusal comes from the client
            // having already been decommissioned.
            receipt["documentGuid"] = Guid.NewGuid();
            Assert.Contains("Terminal already decommissioned.", await (await service.Send(Post, "management/clients/decommission", receipt)).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task StoreNumbersAndSignsInSequence()
        {
            var clientId = await service.CreateClient();
            // Storing is refused until the client has been initialized with the start document it
            // reads from the service.
            Assert.False((await service.Send(Post, "transactions/storeDocument", Service.Receipt(clientId))).IsSuccessStatusCode);
            await service.Json(Post, "management/clients/initialize", await service.Json(Get, $"transactions/document/{clientId}/start"));

            var first = await Store(Service.Receipt(clientId));
            var second = await Store(Service.Receipt(clientId));

            // Successive stores are numbered 2 then 3, and each gets a signature of its own. A
            // valid receipt carries an empty error list.
            Assert.Equal(new[] { 2, 3 }, new[] { (int)first["fiscalDocumentNr"]!, (int)second["fiscalDocumentNr"]! });
            Assert.NotEqual((string?)first["signature"], (string?)second["signature"]);
            Assert.Empty(first["validationErrors"]!);
        }

        [Fact]
        public async Task CreateDocumentReservesTheNumberThatStoreUses()
        {
            var clientId = await service.CreateInitializedClient();

            // Reserving a Receipt takes number 2 before anything is stored. The store that follows
            // runs under another guid.
            var reserved = await service.Json(Put, $"transactions/createDocument?uniqueClientId={clientId}&documentType=Receipt");
            await Store(Service.Receipt(clientId));
            var receipt = Service.Receipt(clientId);
            // The later receipt takes over the reserved guid and gets the reserved 2, so the
            // number stays with the guid even when another document is stored in between.
            receipt["documentGuid"] = reserved["documentGuid"];

            Assert.Equal(2, (int)reserved["fiscalDocumentNr"]!);
            Assert.Equal(2, (int)(await Store(receipt))["fiscalDocumentNr"]!);
        }

        [Fact]
        public async Task CancelStoresTheReversalOnce()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId, 4.5m);
            await Store(receipt);

            // Cancelling posts the original receipt, and the reversal becomes a stored document of
            // its own under a new guid.
            var reversal = await service.Json(Post, "transactions/cancelDocument", receipt);

            // The gross value of 4.5 comes back negated as -4.5, the original's response is
            // flagged cancelled, and a second cancel of it is refused.
            Assert.Equal(-4.5m, (decimal)(await service.Json(Get, $"transactions/document/{clientId}/{reversal["documentGuid"]}"))["positions"]![0]!["grossValue"]!);
            Assert.True((bool)(await service.Json(Get, $"transactions/document/{clientId}/{receipt["documentGuid"]}/response"))["cancelled"]!);
            Assert.False((await service.Send(Post, "transactions/cancelDocument", receipt)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task InvalidDocumentIsAnErrorDocumentUntilCancelled()
        {
            var clientId = await service.CreateInitializedClient();
            // With a value of 10 and only 9 paid the receipt is invalid. It is still stored,
            // flagged hasErrors, and listed by guid as the client's only error document until a
            // DELETE on it empties the list.
            var invalid = Service.Receipt(clientId, 10m, 9m);

            Assert.True((bool)(await Store(invalid))["hasErrors"]!);
            Assert.Equal((string?)invalid["documentGuid"], (string?)(await service.Json(Get, $"transactions/errorDocuments/{clientId}")).Single());
            await service.Json(HttpMethod.Delete, $"transactions/errorDocuments/{clientId}/{invalid["documentGuid"]}");
            Assert.Empty(await service.Json(Get, $"transactions/errorDocuments/{clientId}"));
        }

        [Fact]
        public async Task ReprintByIdCountsAndLogsTheReason()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            await Store(receipt);
            var path = $"transactions/reprintDocument/{clientId}/{receipt["documentGuid"]}";

            // Reprinting without a reason query is refused. With a reason the count rises to 1,
            // and the newest audit log entry holds the reason and the caption of the user sent as
            // the body.
            Assert.False((await service.Send(Put, path, receipt["user"])).IsSuccessStatusCode);
            Assert.Equal(1, (int)(await service.Json(Put, path + "?reason=lost", receipt["user"]))["reprintCount"]!);
            var entry = (await service.Json(Get, $"transactions/auditlog/{clientId}")).Last();
            Assert.Contains("lost", (string?)entry["text"]);
            Assert.Equal("Ana", (string?)entry["user"]!["caption"]);
        }

        [Fact]
        public async Task ReprintByDocument()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            await Store(receipt);

            // The same reprint can address the document by posting it whole, instead of naming
            // client and guid in the path.
            Assert.Equal(1, (int)(await service.Json(Put, "transactions/reprintDocument?reason=damaged", receipt))["reprintCount"]!);
        }

        [Fact]
        public async Task RevertNegatesUnderANewGuid()
        {
            // The client id is random and nothing was stored, so reverting works on the posted
            // document alone. It returns a new guid, with quantity 2 negated to -2 and the payment
            // of 3 negated to -3.
            var receipt = Service.Receipt(Guid.NewGuid(), 3m);

            var reversal = await service.Json(Post, "transactions/revertDocument", receipt);

            Assert.NotEqual((string?)receipt["documentGuid"], (string?)reversal["documentGuid"]);
            Assert.Equal(-2m, (decimal)reversal["positions"]![0]!["quantity"]!);
            Assert.Equal(-3m, (decimal)reversal["payments"]![0]!["amount"]!);
        }

        [Fact]
        public async Task ValidateDocument()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId, 10m, 9m);

            // The unbalanced receipt gives one error of level 2. Checking it as a reprint adds a
            // second error, and flagging it as both reprint and cancelled is refused outright.
            Assert.Equal(2, (int)(await service.Json(Post, "transactions/validateDocument", receipt)).Single()["documentLevel"]!);
            Assert.Equal(2, (await service.Json(Post, "transactions/validateDocument?reprintDocument=true", receipt)).Count());
            Assert.False((await service.Send(Post, "transactions/validateDocument?reprintDocument=true&cancelledDocument=true", receipt)).IsSuccessStatusCode);
        }

        [Fact]
        public async Task ValidateDocumentString()
        {
            var clientId = await service.CreateInitializedClient();

            // This endpoint takes the JSON text itself. A valid receipt gives no errors, while
            // text that is not JSON gives one level 0 error whose source is JsonConverter.
            Assert.Empty(await service.Json(Post, "transactions/validateDocumentString", Service.Receipt(clientId).ToString()));
            var error = (await service.Json(Post, "transactions/validateDocumentString", "{broken")).Single();
            Assert.Equal(0, (int)error["documentLevel"]!);
            Assert.Equal("JsonConverter", (string?)error["source"]);
        }

        [Fact]
        public async Task FetchStoredDocumentAndResponse()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            var response = await Store(receipt);
            var path = $"transactions/document/{clientId}";

            // Lookup by guid, document id, fiscal number 2 and last must each return the stored
            // receipt. The response route is checked for the first three, and an unused fiscal
            // number gives 204 No Content rather than an error.
            foreach (var document in new[] { $"{path}/{receipt["documentGuid"]}", $"{path}/id/{receipt["documentId"]}", $"{path}/fid/2", $"{path}/last" })
            {
                Assert.Equal((string?)receipt["documentGuid"], (string?)(await service.Json(Get, document))["documentGuid"]);
            }
            foreach (var document in new[] { $"{path}/{receipt["documentGuid"]}", $"{path}/id/{receipt["documentId"]}", $"{path}/fid/2" })
            {
                Assert.Equal((string?)response["signature"], (string?)(await service.Json(Get, document + "/response"))["signature"]);
            }
            Assert.Equal(HttpStatusCode.NoContent, (await service.Send(Get, $"{path}/fid/9")).StatusCode);
        }

        [Fact]
        public async Task DocumentExists()
        {
            var clientId = await service.CreateInitializedClient();
            var receipt = Service.Receipt(clientId);
            await Store(receipt);
            var path = $"transactions/document/{clientId}";

            // HEAD answers 200 for a stored document id or guid and 404 for unknown ones.
            Assert.Equal(HttpStatusCode.OK, (await service.Send(HttpMethod.Head, $"{path}/id/{receipt["documentId"]}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await service.Send(HttpMethod.Head, $"{path}/id/none")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await service.Send(HttpMethod.Head, $"{path}/{receipt["documentGuid"]}")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await service.Send(HttpMethod.Head, $"{path}/{Guid.NewGuid()}")).StatusCode);
        }

        [Fact]
        public async Task FetchDocumentsOfAPeriodByPage()
        {
            var clientId = await service.CreateInitializedClient();
            var day = new DateTimeOffset(2026, 3, 2, 0, 0, 0, TimeSpan.Zero);
            // Receipts booked at hours 8, 9, 10 and 23 get numbers 2 to 5. The period from hour 9
            // to hour 23 keeps 3, 4 and 5, so both ends are inclusive.
            foreach (var hour in new[] { 8, 9, 10, 23 })
            {
                await Store(Service.Receipt(clientId, bookDate: day.AddHours(hour)));
            }
            var period = $"transactions/document/{clientId}?fromDate={Uri.EscapeDataString(day.AddHours(9).ToString("o"))}&tillDate={Uri.EscapeDataString(day.AddHours(23).ToString("o"))}&pageSize=2";

            // With pageSize 2, offset 0 gives 3 and 4 and offset 1 gives 5, so pageOffset counts
            // pages, not documents.
            Assert.Equal(new[] { 3, 4 }, (await service.Json(Get, period)).Select(d => (int)d["fiscalResponse"]!["fiscalDocumentNr"]!));
            Assert.Equal(new[] { 5 }, (await service.Json(Get, period + "&pageOffset=1")).Select(d => (int)d["fiscalResponse"]!["fiscalDocumentNr"]!));
        }

        [Fact]
        public async Task DocumentsSurviveARestart()
        {
            // This service is its own, not the fixture, so disposing it stops the host before a
            // second one opens the same data folder.
            var first = new Service();
            var clientId = await first.CreateInitializedClient();
            await first.Json(Post, "transactions/storeDocument", Service.Receipt(clientId));
            first.Dispose();

            using var second = new Service(first.DataFolder);
            // The stored response is read back after the restart, and numbering resumes at 3.
            Assert.Equal(2, (int)(await second.Json(Get, $"transactions/document/{clientId}/fid/2/response"))["fiscalDocumentNr"]!);
            Assert.Equal(3, (int)(await second.Json(Post, "transactions/storeDocument", Service.Receipt(clientId)))["fiscalDocumentNr"]!);
        }
    }
}
