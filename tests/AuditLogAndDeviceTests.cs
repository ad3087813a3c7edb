/*
 * Drives the fiscal service over HTTP through the shared Service fixture and checks how the audit
 * log, the customer display, the cash drawer, the paper state, the QR code and the global short id
 * behave. Each test first creates its own client, so tests that share the fixture never see each
 * other's log entries. Most checks read the log back through the AuditLog helper, because display
 * and drawer calls leave their only lasting trace there.
 */
using Newtonsoft.Json.Linq;

namespace NorleZo.FiscalService.Tests
{
    /// <summary>
    /// xUnit builds one Service for the whole class and passes it to every test, so any state
    /// inside the fixture is shared; separate client ids keep the data apart.
    /// </summary>
    public class AuditLogAndDeviceTests : IClassFixture<Service>
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Put = HttpMethod.Put, Post = HttpMethod.Post;
        private readonly Service service;

        public AuditLogAndDeviceTests(Service service)
        {
            this.service = service;
        }

        /// <summary>
        /// The query is appended as given, so callers must escape its values themselves.
        /// </summary>
        private async Task<JArray> AuditLog(Guid clientId, string query = "") => (JArray)await service.Json(Get, $"transactions/auditlog/{clientId}{query}");

        [Fact]
        public async Task AddAuditLogStampsSignsAndStores()
        {
            var clientId = await service.CreateClient();

            // The two texts are logged in this order, and the log is expected to come back in the
            // same order.
            await service.Json(Post, "transactions/auditlog", new { uniqueClientId = clientId, text = "Shift opened" });
            await service.Json(Post, "transactions/auditlog", new { uniqueClientId = clientId, text = "Till counted" });

            var log = await AuditLog(clientId);
            Assert.Equal(new[] { "Shift opened", "Till counted" }, log.Select(e => (string?)e["text"]));
            // Each entry's signature is chained onto the one before it, so two entries are
            // expected to carry different signatures.
            Assert.NotEqual((string?)log[0]["signature"], (string?)log[1]["signature"]);
            // A request that carries its own signature is expected to be refused rather than
            // stored; only a non-success status is checked, not the reason.
            Assert.False((await service.Send(Post, "transactions/auditlog", new { uniqueClientId = clientId, text = "x", signature = "forged" })).IsSuccessStatusCode);
        }

        [Fact]
        public async Task ValidateAuditLog()
        {
            var clientId = await service.CreateClient();

            // Validating an entry returns a list of errors, which is empty for a valid entry and
            // is never stored.
            Assert.Empty(await service.Json(Post, "transactions/auditlog/validate", new { uniqueClientId = clientId, text = "ok" }));
            // An entry without text gives exactly one error, and that error names the Text field
            // as its source.
            Assert.Equal("Text", (string?)(await service.Json(Post, "transactions/auditlog/validate", new { uniqueClientId = clientId })).Single()["source"]);
            // A client id that was never created is expected to be refused outright instead of
            // being answered with a list of errors.
            Assert.False((await service.Send(Post, "transactions/auditlog/validate", new { uniqueClientId = Guid.NewGuid(), text = "ok" })).IsSuccessStatusCode);
            Assert.Empty(await AuditLog(clientId));
        }

        [Fact]
        public async Task AuditLogTimeFilterKeepsBothEnds()
        {
            var clientId = await service.CreateClient();
            foreach (var text in new[] { "a", "b", "c", "d" })
            {
                await service.Json(Post, "transactions/auditlog", new { uniqueClientId = clientId, text });
            }
            // The stamps are escaped because a timestamp with an offset contains '+' and ':', and
            // an unescaped '+' in a query string is read back as a space.
            var times = (await AuditLog(clientId)).Select(e => Uri.EscapeDataString((string)e["time"]!)).ToList();

            // Both bounds are inclusive, so times[1] to times[2] keeps b and c; a single open end
            // keeps everything from c onward or everything up to a.
            Assert.Equal(new[] { "b", "c" }, (await AuditLog(clientId, $"?fromDate={times[1]}&tillDate={times[2]}")).Select(e => (string?)e["text"]));
            Assert.Equal(new[] { "c", "d" }, (await AuditLog(clientId, $"?fromDate={times[2]}")).Select(e => (string?)e["text"]));
            Assert.Equal(new[] { "a" }, (await AuditLog(clientId, $"?tillDate={times[0]}")).Select(e => (string?)e["text"]));
        }

        [Fact]
        public async Task DisplayTextLogsTheLinesWithTheUser()
        {
            var clientId = await service.CreateClient();

            // The two display lines travel in the query and the user travels in the body; the
            // display call writes one log entry of the form "Display: line1 / line2".
            await service.Json(Post, $"transactions/display/{clientId}?line1=Coffee&line2=1.70", new { id = "1", caption = "Rui" });

            var entry = (await AuditLog(clientId)).Single();
            Assert.Contains("Coffee", (string?)entry["text"]);
            Assert.Equal("Rui", (string?)entry["user"]!["caption"]);
        }

        [Fact]
        public async Task OpenDrawerLogsOnlyWhenClosed()
        {
            var clientId = await service.CreateClient();

            // The stub printer's drawer never closes again, so only the first open logs an entry
            // and the second is silent.
            await service.Json(Put, $"transactions/printer/{clientId}/openDrawer?Id=1&Caption=Rui");
            await service.Json(Put, $"transactions/printer/{clientId}/openDrawer?Id=1&Caption=Rui");

            Assert.Equal("Rui", (string?)(await AuditLog(clientId)).Single()["user"]!["caption"]);
        }

        [Fact]
        public async Task PaperStateIsRead()
        {
            // The stub printer always reports PaperState.Ok, which the test expects to come back
            // as the number 0.
            Assert.Equal(0, (int)await service.Json(Get, $"transactions/printer/{await service.CreateClient()}/paperState"));
        }

        [Fact]
        public async Task QrCodeIsABase64Png()
        {
            var png = Convert.FromBase64String((string)(await service.Json(Get, "transactions/getQrCodeBase64?data=hello&size=2"))!);

            // Bytes 1 to 3 of every PNG file spell "PNG", right after the leading 0x89 byte.
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(png, 1, 3));
            // The size is the number of pixels for each module, so at size 8 the same data gives a
            // larger image than at size 2.
            Assert.True(png.Length < Convert.FromBase64String((string)(await service.Json(Get, "transactions/getQrCodeBase64?data=hello&size=8"))!).Length);
            // Empty data is expected to give an empty body rather than an error.
            Assert.Equal("", await (await service.Send(Get, "transactions/getQrCodeBase64?data=")).Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task GlobalShortIdIsStoredAndStable()
        {
            var clientId = await service.CreateClient();

            // The short id is the first 8 hex characters of a SHA-256 hash of the client id, so
            // repeated calls give the same value, and it is saved on the client.
            var shortId = (string?)await service.Json(Post, $"management/clients/{clientId}/globalShortId");

            Assert.False(string.IsNullOrEmpty(shortId));
            Assert.Equal(shortId, (string?)await service.Json(Post, $"management/clients/{clientId}/globalShortId"));
            Assert.Equal(shortId, (string?)(await service.Json(Get, $"management/clients/{clientId}"))["globalShortId"]);
        }
    }
}
