using System.Net.Http.Headers;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NorleZo.FiscalService.Tests
{
    /// <summary>
    /// The real Program over a data folder of its own, with a signed-in HTTP client.
    /// </summary>
    public sealed class Service : IDisposable
    {
        public const string PortugueseConsumer = "5b0c1f7e-3a52-4c8e-9d41-0f6a2b7c9e11";
        public const string OtherConsumer = "8d3e6a90-71b4-4f2c-a5d8-2c9e0b4f6a37";

        private readonly WebApplicationFactory<Program> factory;

        public Service() : this(Directory.CreateTempSubdirectory().FullName)
        {
        }

        internal Service(string dataFolder)
        {
            DataFolder = dataFolder;
            factory = new WebApplicationFactory<Program>().WithWebHostBuilder(builder => builder.UseSetting("DataFolder", dataFolder));
            Http = factory.CreateClient();
            Http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("fiscal:fiscal-secret")));
        }

        public string DataFolder { get; }

        public HttpClient Http { get; }

        public HttpClient CreateAnonymousClient() => factory.CreateClient();

        /// <summary>
        /// Sends to /api/v1/{path}, with the body as JSON, or as it is when it is HttpContent.
        /// </summary>
        public Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null)
            => Http.SendAsync(new HttpRequestMessage(method, "/api/v1/" + path)
            {
                Content = body as HttpContent ?? (body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
            });

        /// <summary>
        /// Sends, requires success and reads the answer as JSON.
        /// </summary>
        public async Task<JToken> Json(HttpMethod method, string path, object? body = null)
        {
            var response = await Send(method, path, body);
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            if (response.Content.Headers.ContentType?.MediaType != "application/json") return new JValue(text);
            // Dates stay text, as the service wrote them.
            return JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
        }

        public async Task<Guid> CreateClient(string licenseConsumerId = PortugueseConsumer, string terminalNumber = "T1")
            => (await Json(HttpMethod.Put, $"management/clients/byCloud/id?licenseConsumerId={licenseConsumerId}&storeNumber=S1&terminalNumber={terminalNumber}&cloudApiKey=key", "secret")).ToObject<Guid>();

        /// <summary>
        /// A client created by cloud and initialized with its start document.
        /// </summary>
        public async Task<Guid> CreateInitializedClient(string licenseConsumerId = PortugueseConsumer)
        {
            var clientId = await CreateClient(licenseConsumerId);
            await Json(HttpMethod.Post, "management/clients/initialize", await Json(HttpMethod.Get, $"transactions/document/{clientId}/start"));
            return clientId;
        }

        /// <summary>
        /// A receipt of one position; it is valid when paid equals value.
        /// </summary>
        public static JObject Receipt(Guid clientId, decimal value = 10m, decimal? paid = null, DateTimeOffset? bookDate = null)
            => JObject.FromObject(new
            {
                uniqueClientId = clientId,
                documentGuid = Guid.NewGuid(),
                documentId = "R-" + Guid.NewGuid().ToString("N")[..8],
                documentType = "Receipt",
                bookDate = bookDate ?? DateTimeOffset.Now,
                user = new { id = "7", caption = "Ana" },
                positions = new[] { new { caption = "Coffee", quantity = 2m, grossValue = value } },
                payments = new[] { new { caption = "Cash", amount = paid ?? value } }
            });

        public void Dispose()
        {
            Http.Dispose();
            factory.Dispose();
        }
    }
}
