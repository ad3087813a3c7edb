/*
 * Checks the client management endpoints through the shared Service fixture. It covers creating
 * clients by company identification or by licence consumer id, updating, moving, cloud connection,
 * id lookups, deletion, validation, licence queries, authentication and persistence over a
 * restart. Clients from Service.CreateClient use the Portuguese consumer, store S1 and terminal T1
 * unless told otherwise, and every test makes its own. Service.Json fails on any non-success
 * status, while Service.Send is used where a status code or refusal is being checked.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace NorleZo.FiscalService.Tests
{
    public class ManagementTests : IClassFixture<Service>
    {
        private static readonly HttpMethod Get = HttpMethod.Get, Put = HttpMethod.Put, Post = HttpMethod.Post;
        private readonly Service service;

        public ManagementTests(Service service)
        {
            this.service = service;
        }

        [Fact]
        public async Task CreateClientByIdentification()
        {
            // The identification type and value pick the licence consumer, and the new client
            // takes that consumer's id and country. State 0 is a client not yet initialized.
            var clientId = (await service.Json(Put, "management/clients/byCloud?Type=CommercialCode&Identification=PT501234567&storeNumber=S7&terminalNumber=T7&cloudApiKey=key", "secret")).ToObject<Guid>();

            var client = await service.Json(Get, $"management/clients/{clientId}");
            Assert.Equal(Service.PortugueseConsumer, (string?)client["licenseConsumerId"]);
            Assert.Equal("PT", (string?)client["fiscalCountry"]);
            Assert.Equal("S7", (string?)client["storeNumber"]);
            Assert.Equal(0, (int)client["fiscalClientState"]!);
        }

        [Fact]
        public async Task CreateClientByConsumerIdIsListed()
        {
            var clientId = await service.CreateClient(Service.OtherConsumer);

            // The list also holds clients from other tests of the shared fixture, so the new one
            // is picked out by id.
            var client = (await service.Json(Get, "management/clients")).Single(c => (Guid)c["uniqueClientId"]! == clientId);
            Assert.Equal("AT", (string?)client["fiscalCountry"]);
        }

        [Fact]
        public async Task UpdateClientByCloud()
        {
            var clientId = await service.CreateClient();

            // Updating by cloud answers 200 for a known client and 404 for an unknown id.
            Assert.Equal(HttpStatusCode.OK, (await service.Send(Put, $"management/clients/byCloud/{clientId}?cloudApiKey=key", "secret")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await service.Send(Put, $"management/clients/byCloud/{Guid.NewGuid()}?cloudApiKey=key", "secret")).StatusCode);
        }

        [Fact]
        public async Task MoveClient()
        {
            var clientId = await service.CreateClient();

            // Moving to the other consumer also replaces the company identification with that
            // consumer's, and sets the new store and terminal.
            await service.Json(Put, $"management/clients/byCloud/{clientId}/move?licenseConsumerId={Service.OtherConsumer}&storeNumber=S2&terminalNumber=T2&cloudApiKey=key", "secret");

            var client = await service.Json(Get, $"management/clients/{clientId}");
            Assert.Equal(Service.OtherConsumer, (string?)client["licenseConsumerId"]);
            Assert.Equal("ATU98765432", (string?)client["companyIdentification"]![0]!["identification"]);
            Assert.Equal("T2", (string?)client["terminalNumber"]);
        }

        [Fact]
        public async Task CloudConnectGivesTheModuleCredentials()
        {
            var clientId = await service.CreateClient();

            // Connecting stores cloud credentials for the client, and the debug info reports them
            // only as present.
            await service.Json(Post, $"management/cloud/connect?clientId={clientId}&cloudApiKey=key", "secret");

            var debugInfo = await service.Json(Get, $"management/debug/{clientId}/debugInfo");
            Assert.Equal("present", (string?)debugInfo.Single(d => (string?)d["name"] == "CloudCredentials")["value"]);
        }

        [Fact]
        public async Task UpdateLicenseIsRefusedByTheLicenceServer()
        {
            var clientId = await service.CreateClient();

            // The licence server refuses, so the request ends in 500 with the service's message,
            // and the client keeps no licence key.
            var response = await service.Send(Post, $"management/cloud/updateLicense?clientId={clientId}&cloudApiKey=key", "secret");

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("Error getting license key from cloud.", await response.Content.ReadAsStringAsync());
            Assert.Null((string?)(await service.Json(Get, $"management/clients/{clientId}"))["licenseKey"]);
        }

        [Fact]
        public async Task ClientIdByConsumerStoreAndTerminal()
        {
            // No other test in these files uses this terminal number, so the lookup by consumer,
            // store and terminal matches only this client. An unknown terminal gives 404.
            var clientId = await service.CreateClient(terminalNumber: "T-id");

            Assert.Equal(clientId, (await service.Json(Get, $"management/clients/id?licenseConsumerId={Service.PortugueseConsumer}&storeNumber=S1&terminalNumber=T-id")).ToObject<Guid>());
            Assert.Equal(HttpStatusCode.NotFound, (await service.Send(Get, $"management/clients/id?licenseConsumerId={Service.PortugueseConsumer}&storeNumber=S1&terminalNumber=none")).StatusCode);
        }

        [Fact]
        public async Task LicenseConsumerIdByIdentification()
        {
            await service.CreateClient(Service.OtherConsumer);

            // The consumer id is found from the company identification of a client already created
            // under it.
            Assert.Equal(Service.OtherConsumer, (string?)await service.Json(Get, "management/clients/licenseConsumerId?type=CommercialCode&identification=ATU98765432"));
        }

        [Fact]
        public async Task DeleteClient()
        {
            var clientId = await service.CreateClient();

            // After a delete the client is no longer listed, and fetching it gives 204 No Content.
            await service.Json(HttpMethod.Delete, $"management/clients/{clientId}");

            Assert.DoesNotContain((await service.Json(Get, "management/clients")), c => (Guid)c["uniqueClientId"]! == clientId);
            Assert.Equal(HttpStatusCode.NoContent, (await service.Send(Get, $"management/clients/{clientId}")).StatusCode);
        }

        [Fact]
        public async Task ValidateClient()
        {
            var client = await service.Json(Get, $"management/clients/{await service.CreateClient()}");

            Assert.Empty(await service.Json(Post, "management/clients/validate", client));
            // An empty terminal number yields exactly one error, with TerminalNumber as its
            // source.
            client["terminalNumber"] = "";
            Assert.Equal("TerminalNumber", (string?)(await service.Json(Post, "management/clients/validate", client)).Single()["source"]);
        }

        [Fact]
        public async Task NoLicenceIsHeld()
        {
            var clientId = await service.CreateClient();

            // A new client holds neither the named licence nor the named access licence.
            Assert.False((bool)await service.Json(Get, $"management/clients/{clientId}/licenses/license?licenseId=L1"));
            Assert.False((bool)await service.Json(Get, $"management/clients/{clientId}/licenses/accessLicense?accessLicenseId=A1"));
        }

        [Fact]
        public async Task RequestWithoutCredentialsIsUnauthorized()
        {
            // This client comes from the same factory but lacks the Basic header that Service sets
            // on Http. The full path is written out because only Send prepends the api prefix.
            using var anonymous = service.CreateAnonymousClient();

            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("/api/v1/management/clients")).StatusCode);
        }

        [Fact]
        public async Task UnknownLicenceConsumerIsRefused()
        {
            // Creating a client is refused both for an unknown identification and for a random
            // licence consumer id.
            Assert.False((await service.Send(Put, "management/clients/byCloud?Type=CommercialCode&Identification=XX000&storeNumber=S1&terminalNumber=T1&cloudApiKey=key", "secret")).IsSuccessStatusCode);
            Assert.False((await service.Send(Put, $"management/clients/byCloud/id?licenseConsumerId={Guid.NewGuid()}&storeNumber=S1&terminalNumber=T1&cloudApiKey=key", "secret")).IsSuccessStatusCode);
        }

        [Fact]
        public async Task ClientsSurviveARestart()
        {
            // A separate service is created and disposed so that a second one reads the client
            // back from the same data folder.
            var first = new Service();
            var clientId = await first.CreateClient();
            first.Dispose();

            using var second = new Service(first.DataFolder);
            Assert.Equal(clientId, (await second.Json(Get, $"management/clients/{clientId}"))["uniqueClientId"]!.ToObject<Guid>());
        }
    }
}
