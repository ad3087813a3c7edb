/*
 * Builds and runs the fiscal service's web host. It sets up controllers with Newtonsoft JSON and
 * Basic authentication checked against credentials from configuration. The configuration provider,
 * module service, settings, cloud service and status reporter are registered as singletons, so one
 * module cache serves every request. The pipeline authenticates, then authorizes, then routes to
 * the controllers.
 */
using System.Security.Claims;
using idunno.Authentication.Basic;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model.ClientStatus;
using NorleZo.FiscalService.Base;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers().AddNewtonsoftJson();

// The sign-in stand-in: Basic authentication that accepts the one user name and password set in
// the configuration.
builder.Services.AddAuthentication(BasicAuthenticationDefaults.AuthenticationScheme).AddBasic(options =>
{
    options.Realm = "FiscalService";
    // The start command serves plain HTTP on this machine.
    options.AllowInsecureProtocol = true;
    options.Events = new BasicAuthenticationEvents
    {
        OnValidateCredentials = context =>
        {
            // Both values are read from configuration on each request; on a mismatch Success is
            // never called, so the request stays unauthenticated.
            if (context.Username == builder.Configuration["Authentication:UserName"] && context.Password == builder.Configuration["Authentication:Password"])
            {
                // Giving the identity the scheme name as its authentication type is what makes it
                // count as authenticated.
                context.Principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, context.Username) }, context.Scheme.Name));
                context.Success();
            }
            return Task.CompletedTask;
        }
    };
});

// The provider throws when DataFolder is missing or empty; as a singleton factory this happens on
// first resolution, not at startup.
builder.Services.AddSingleton<ConfigurationProviderBase>(services => new FileClientConfigurationProvider(services.GetRequiredService<IConfiguration>()["DataFolder"]!));
builder.Services.AddSingleton<ITrustedFiscalModuleService, TrustedFiscalModuleService>();
builder.Services.AddSingleton<IAppSettings>(services => services.GetRequiredService<IConfiguration>().Get<AppSettings>()!);
builder.Services.AddSingleton<CloudService>();
builder.Services.AddSingleton<IClientStatusReporter, ClientStatusReporter>();

var app = builder.Build();

// Authentication must come before authorization so the policies see the Basic principal.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program
{
}
