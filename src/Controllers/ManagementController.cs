/*
 * An abstract, authorized ASP.NET Core controller under /api/v1/management exposes endpoints that
 * create, move, update, look up and delete fiscal clients. It also links clients to the cloud,
 * refreshes their licenses, initializes and decommissions them, handles external certificates and
 * exports debug data. Stored client records go through the FiscalModuleManagement instance built
 * in the constructor, while live modules come from FiscalModuleCache, which is inherited from
 * BaseController. Most actions check their arguments first, treating Guid.Empty and empty strings
 * as missing, and only then look up the client or module. Cloud actions take the API key from the
 * query string and the secret from the request body. Actions that only need an existing module
 * pass empty key and secret strings to the cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Cloud;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Licensing;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.ClientStatus;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.FiscalService.Base.Controllers;

/// <summary>
/// The class-level Authorize attribute applies to every action below, so each route needs an
/// authenticated caller. Because the class is abstract, ASP.NET Core serves these routes only
/// through a concrete subclass.
/// </summary>
[Authorize]
[Route("/api/v1/management")]
public abstract class ManagementController : BaseController
{
    /// <summary>
    /// This instance is built per controller in the constructor and serves every read and write of
    /// stored client records in this class.
    /// </summary>
    protected FiscalModuleManagement FiscalModuleManagement;

    protected CloudService CloudService;

    /// <summary>
    /// This provider is guaranteed non-null by the constructor and is the same one handed to
    /// FiscalModuleManagement.
    /// </summary>
    protected ConfigurationProviderBase ConfigurationProvider;

    /// <summary>
    /// A null configurationProvider throws before anything else is set up. A null appSettings is
    /// tolerated: the proxy configuration is then passed as null. cloudService is stored as given.
    /// </summary>
    protected ManagementController(ILogger<ManagementController> logger, ConfigurationProviderBase configurationProvider, ITrustedFiscalModuleService fiscalModuleCache, IAppSettings appSettings, CloudService cloudService, IClientStatusReporter clientStatusReporter)
        : base(logger, fiscalModuleCache)
    {
        // The null check runs before FiscalModuleManagement is built, so the management object
        // never receives a null provider.
        ConfigurationProvider = configurationProvider ?? throw new ArgumentNullException("configurationProvider");
        FiscalModuleManagement = new FiscalModuleManagement(logger, configurationProvider, clientStatusReporter, "", appSettings?.ProxyConfiguration);
        CloudService = cloudService;
    }

    /// <summary>
    /// This action returns the Guid that FiscalModuleManagement produces for the new client. The
    /// checks run in parameter order, so the first missing value is the one named in the exception.
    /// An empty string is rejected the same way as null.
    /// </summary>
    [Route("clients/byCloud")]
    [HttpPut]
    public virtual Guid CreateClientByCloud([FromQuery] CompanyIdentification companyIdentification, [FromQuery] string storeNumber, [FromQuery] string terminalNumber, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (companyIdentification == null)
        {
            throw new ArgumentNullException("companyIdentification");
        }
        if (string.IsNullOrEmpty(storeNumber))
        {
            throw new ArgumentNullException("storeNumber");
        }
        if (string.IsNullOrEmpty(terminalNumber))
        {
            throw new ArgumentNullException("terminalNumber");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        return FiscalModuleManagement.CreateClientByCloud(companyIdentification, storeNumber, terminalNumber, cloudApiKey, cloudApiSecret);
    }

    /// <summary>
    /// This overload identifies the owner by license consumer id instead of a company
    /// identification and uses its own route suffix, so the two PUT actions do not clash.
    /// Guid.Empty counts as a missing id.
    /// </summary>
    [Route("clients/byCloud/id")]
    [HttpPut]
    public virtual Guid CreateClientByCloud([FromQuery] Guid licenseConsumerId, [FromQuery] string storeNumber, [FromQuery] string terminalNumber, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (licenseConsumerId == Guid.Empty)
        {
            throw new ArgumentNullException("licenseConsumerId");
        }
        if (string.IsNullOrEmpty(storeNumber))
        {
            throw new ArgumentNullException("storeNumber");
        }
        if (string.IsNullOrEmpty(terminalNumber))
        {
            throw new ArgumentNullException("terminalNumber");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        return FiscalModuleManagement.CreateClientByCloud(licenseConsumerId, storeNumber, terminalNumber, cloudApiKey, cloudApiSecret);
    }

    /// <summary>
    /// An unknown client returns 404. Otherwise the stored credentials are updated and, when the
    /// update returns a client, the cached module is restarted with the new key and secret. The
    /// action responds 200 even when the update returns null and no restart happens.
    /// </summary>
    [Route("clients/byCloud/{clientId}")]
    [HttpPut]
    public IActionResult UpdateClientByCloud([FromRoute] Guid clientId, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        // Checking existence first means an unknown id gives a 404 result rather than reaching the
        // update call.
        if (!FiscalModuleManagement.ClientExists(clientId))
        {
            return new NotFoundResult();
        }
        FiscalClient fiscalClient = FiscalModuleManagement.UpdateClientByCloud(clientId, cloudApiKey, cloudApiSecret);
        if (fiscalClient != null)
        {
            // The restart is keyed by the UniqueClientId of the returned client, so the running
            // module picks up the credentials that were just stored.
            FiscalModuleCache.RestartFiscalModule(fiscalClient.UniqueClientId, cloudApiKey, cloudApiSecret, false);
        }
        return new OkResult();
    }

    /// <summary>
    /// This action reassigns an existing client to another license consumer, store and terminal
    /// under new cloud credentials. An unknown clientId returns 404.
    /// </summary>
    [Route("clients/byCloud/{clientId}/move")]
    [HttpPut]
    public IActionResult MoveClientToByCloud([FromRoute] Guid clientId, [FromQuery] Guid licenseConsumerId, [FromQuery] string storeNumber, [FromQuery] string terminalNumber, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (licenseConsumerId == Guid.Empty)
        {
            throw new ArgumentNullException("licenseConsumerId");
        }
        if (string.IsNullOrEmpty(storeNumber))
        {
            throw new ArgumentNullException("storeNumber");
        }
        if (string.IsNullOrEmpty(terminalNumber))
        {
            throw new ArgumentNullException("terminalNumber");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        if (!FiscalModuleManagement.ClientExists(clientId))
        {
            return new NotFoundResult();
        }
        FiscalModuleManagement.MoveClientToCloud(clientId, licenseConsumerId, storeNumber, terminalNumber, cloudApiKey, cloudApiSecret);
        // After the move, the cache is asked for the module under the new credentials. The
        // returned module is not used here, and the action still answers 200.
        FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);
        return new OkResult();
    }

    /// <summary>
    /// This action returns nothing and only asks the cache for the module with the given
    /// credentials. ASP.NET Core answers a void action with an empty 200 unless the call throws.
    /// </summary>
    [Route("cloud/connect")]
    [HttpPost]
    public void CloudConnect([FromQuery] Guid clientId, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);
    }

    /// <summary>
    /// The license refresh has three steps: obtain the module with the given credentials, ask it
    /// for a license, then write that license into the stored client record. A missing module or an
    /// empty license throws InvalidOperationException before any record is changed.
    /// </summary>
    [HttpPost]
    [Route("cloud/updateLicense")]
    public void UpdateLicense([FromQuery] Guid clientId, [FromQuery] string cloudApiKey, [FromBody] string cloudApiSecret)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (string.IsNullOrEmpty(cloudApiKey))
        {
            throw new ArgumentNullException("cloudApiKey");
        }
        if (string.IsNullOrEmpty(cloudApiSecret))
        {
            throw new ArgumentNullException("cloudApiSecret");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, cloudApiKey, cloudApiSecret, false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");
        }
        string licenseIfNeeded = trustedFiscalModule.UpdateLicense(cloudApiKey, cloudApiSecret, true);
        // A null or empty license string is treated as a failed cloud lookup, so the stored
        // license key is never overwritten with an empty value.
        if (string.IsNullOrEmpty(licenseIfNeeded))
        {
            throw new InvalidOperationException("Error getting license key from cloud.");
        }
        FiscalClient client = FiscalModuleManagement.GetClient(clientId);
        if (client != null)
        {
            client.LicenseKey = licenseIfNeeded;
        }
        // The stored record is saved with the same credentials used to fetch the license.
        FiscalModuleManagement.UpdateClient(client, cloudApiKey, cloudApiSecret);
    }

    /// <summary>
    /// This action finds a client id by scanning all stored clients. It returns 200 with the Guid
    /// of the first client matching all three values, or 404 with a message when none match.
    /// </summary>
    [Route("clients/id")]
    [HttpGet]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(Guid))]
    public IActionResult GetClientId([FromQuery] Guid licenseConsumerId, [FromQuery] string storeNumber, [FromQuery] string terminalNumber)
    {
        if (licenseConsumerId == Guid.Empty)
        {
            throw new ArgumentNullException("licenseConsumerId");
        }
        if (string.IsNullOrEmpty(storeNumber))
        {
            throw new ArgumentNullException("storeNumber");
        }
        if (string.IsNullOrEmpty(terminalNumber))
        {
            throw new ArgumentNullException("terminalNumber");
        }
        List<FiscalClient> clients = FiscalModuleManagement.GetClients();
        // All three comparisons must hold and use exact, case-sensitive string equality. For
        // example, terminal "01" does not match a stored "1". When nothing matches, the
        // null-conditional operator leaves clientId null.
        Guid? clientId = clients.FirstOrDefault((FiscalClient f) => f.LicenseConsumerId == licenseConsumerId && f.StoreNumber == storeNumber && f.TerminalNumber == terminalNumber)?.UniqueClientId;
        if (clientId.HasValue)
        {
            // An ObjectResult without an explicit status code is written as 200.
            return new ObjectResult(clientId.Value);
        }
        return new NotFoundObjectResult("No client found.");
    }

    [Route("clients/{clientId}")]
    [HttpGet]
    public FiscalClient GetClient([FromRoute] Guid clientId)
    {
        return FiscalModuleManagement.GetClient(clientId);
    }

    /// <summary>
    /// This action returns the license consumer of the first client that has an identification
    /// entry matching both the type and the text. For example, a client holding entries of two
    /// types matches when either entry equals the requested pair.
    /// </summary>
    [Route("clients/licenseConsumerId")]
    [HttpGet]
    [Produces("application/json")]
    [ProducesResponseType(StatusCodes.Status200OK, Type = typeof(Guid))]
    public IActionResult GetLicenseConsumerId([FromQuery] CompanyIdentification.IdentificationType type, [FromQuery] string identification)
    {
        if (string.IsNullOrEmpty(identification))
        {
            throw new ArgumentNullException("identification");
        }
        List<FiscalClient> clients = FiscalModuleManagement.GetClients();
        // Any() is evaluated per client, and FirstOrDefault stops at the first client with a
        // match. If several clients share the same identification, only the first one's consumer
        // id is returned.
        Guid? licenseConsumerId = clients.FirstOrDefault((FiscalClient f) => f.CompanyIdentification.Any((CompanyIdentification a) => a.Type == type && a.Identification == identification))?.LicenseConsumerId;
        if (licenseConsumerId.HasValue)
        {
            return new OkObjectResult(licenseConsumerId.Value);
        }
        return new NotFoundObjectResult("No license consumer found.");
    }

    /// <summary>
    /// This action always responds 200 when DeleteClient returns without throwing. It has no
    /// empty-id or existence check of its own.
    /// </summary>
    [Route("clients/{clientId}")]
    [HttpDelete]
    public StatusCodeResult DeleteClient([FromRoute] Guid clientId)
    {
        FiscalModuleManagement.DeleteClient(clientId);
        return StatusCode(StatusCodes.Status200OK);
    }

    [Route("clients")]
    [HttpGet]
    public List<FiscalClient> GetClients()
    {
        return FiscalModuleManagement.GetClients();
    }

    [Route("clients/validate")]
    [HttpPost]
    public List<ValidationError> ValidateClient([FromBody] FiscalClient client)
    {
        return client.Validate(validateManagedClient: false, validateClient: false);
    }

    /// <summary>
    /// The module is looked up by the document's UniqueClientId alone, with empty credentials. The
    /// document is then handed to the module, which builds the FiscalResponse.
    /// </summary>
    [Route("clients/initialize")]
    [HttpPost]
    public FiscalResponse InitializeClient([FromBody] Document startDocument)
    {
        if (startDocument == null)
        {
            throw new ArgumentNullException("startDocument");
        }
        if (startDocument.UniqueClientId == Guid.Empty)
        {
            throw new ArgumentException("UniqueClientId must not be empty");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(startDocument.UniqueClientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {startDocument.UniqueClientId} does not exist.");
        }
        return trustedFiscalModule.InitializeClient(startDocument);
    }

    /// <summary>
    /// A decommission request must carry a NullReceipt document for a known client. All argument
    /// checks run before the cache lookup, and a client whose state is already Disabled is
    /// rejected.
    /// </summary>
    [Route("clients/decommission")]
    [HttpPost]
    public FiscalResponse DecommissionClient([FromBody] Document endDocument)
    {
        if (endDocument == null)
        {
            throw new ArgumentNullException("endDocument");
        }
        if (endDocument.UniqueClientId == Guid.Empty)
        {
            throw new ArgumentException("UniqueClientId must not be empty");
        }
        if (endDocument.DocumentType != DocumentType.NullReceipt)
        {
            throw new ArgumentOutOfRangeException("endDocument", "Document type of startDocument must be NullReceipt.");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(endDocument.UniqueClientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {endDocument.UniqueClientId} does not exist.");
        }
        // Rejecting a Disabled client stops a second end document from being processed for a
        // terminal that is already decommissioned.
        if (trustedFiscalModule.FiscalClient.FiscalClientState == FiscalClientState.Disabled)
        {
            throw new InvalidOperationException("Terminal already decommissioned.");
        }
        return trustedFiscalModule.DecommissionClient(endDocument);
    }

    /// <summary>
    /// This action returns the string produced by the module's ActivateGlobalShortId for an
    /// existing client.
    /// </summary>
    [HttpPost]
    [Route("clients/{clientId}/globalShortId")]
    public string ActivateGlobalShortId([FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");
        }
        return trustedFiscalModule.ActivateGlobalShortId();
    }

    /// <summary>
    /// The PFX file comes from the request form and its password from a request header. overwrite
    /// defaults to false and certificateId to null. The file's read stream is passed directly to
    /// the module implementation.
    /// </summary>
    [HttpPost]
    [Route("clients/{clientId}/certificate")]
    public void StoreExternalCertificate([FromRoute] Guid clientId, IFormFile pfxFile, [FromHeader] string pfxPassword, [FromQuery] bool overwrite = false, [FromQuery] string certificateId = null)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (pfxFile == null)
        {
            throw new ArgumentNullException("pfxFile");
        }
        if (string.IsNullOrEmpty(pfxPassword))
        {
            throw new ArgumentNullException("pfxPassword");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");
        }
        trustedFiscalModule.ModulImplementation.StoreExternalCertificate(pfxFile.OpenReadStream(), pfxPassword, overwrite, certificateId);
    }

    /// <summary>
    /// This action asks the module implementation to download a certificate. Both query values are
    /// optional, so certificateName may reach the call as null.
    /// </summary>
    [HttpPut]
    [Route("clients/{clientId}/certificate")]
    public void UpdateExternalCertificate([FromRoute] Guid clientId, [FromQuery] string certificateName = null, [FromQuery] bool overWrite = false)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");
        }
        trustedFiscalModule.ModulImplementation.DownloadExternalCertificate(certificateName, overWrite, "");
    }

    /// <summary>
    /// This action answers from the stored client record rather than a live module. An unknown
    /// client throws KeyNotFoundException instead of returning false.
    /// </summary>
    [HttpGet]
    [Route("clients/{clientId}/licenses/accessLicense")]
    public bool HasAccessLicense([FromRoute] Guid clientId, [FromQuery][Required] string accessLicenseId)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        // The explicit check backs up the Required attribute, so an empty accessLicenseId throws
        // here.
        if (string.IsNullOrEmpty(accessLicenseId))
        {
            throw new ArgumentNullException("accessLicenseId");
        }
        FiscalClient client = FiscalModuleManagement.GetClient(clientId);
        if (client == null)
        {
            throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");
        }
        return client.HasAccessLicense(accessLicenseId);
    }

    /// <summary>
    /// This action mirrors HasAccessLicense but checks a regular license id against the stored
    /// record.
    /// </summary>
    [HttpGet]
    [Route("clients/{clientId}/licenses/license")]
    public bool HasLicense([FromRoute] Guid clientId, [FromQuery][Required] string licenseId)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        if (string.IsNullOrEmpty(licenseId))
        {
            throw new ArgumentNullException("licenseId");
        }
        FiscalClient client = FiscalModuleManagement.GetClient(clientId);
        if (client == null)
        {
            throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");
        }
        return client.HasLicense(licenseId);
    }

    /// <summary>
    /// This action returns the module's debug info list. It throws InvalidOperationException when
    /// no module can be obtained for the id.
    /// </summary>
    [HttpGet]
    [Route("debug/{clientId}/debugInfo")]
    public List<DebugInfoWriter.DebugInfoModel> GetDebugInfoModels([FromRoute] Guid clientId)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal module for clientId {clientId} does not exist.");
        }
        return trustedFiscalModule.GetDebugInfoModels();
    }

    /// <summary>
    /// This action writes the module's debug export into memory and returns it as a download named
    /// after identifierId. For example, identifierId "abc" gives Debug_Info_abc.zip.
    /// </summary>
    [HttpGet]
    [Route("debug/{clientId}/exportDebugInfo")]
    public FileStreamResult ExportDebugInfo([FromRoute] Guid clientId, [FromQuery][Required] string identifierId)
    {
        if (clientId == Guid.Empty)
        {
            throw new ArgumentNullException("clientId");
        }
        // Unlike the other actions, this check uses IsNullOrWhiteSpace, so an identifier made only
        // of spaces is also rejected.
        if (string.IsNullOrWhiteSpace(identifierId))
        {
            throw new ArgumentNullException("identifierId");
        }
        TrustedFiscalModule trustedFiscalModule = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
        if (trustedFiscalModule == null)
        {
            throw new InvalidOperationException($"Fiscal module for clientId {clientId} does not exist.");
        }
        MemoryStream memoryStream = new MemoryStream();
        trustedFiscalModule.ExportDebugInfo(memoryStream, identifierId);
        // Rewinding is required because the export leaves the position at the end, and the
        // response would otherwise send no bytes. FileStreamResult takes over the stream and
        // disposes it after writing the response.
        memoryStream.Seek(0, SeekOrigin.Begin);
        return new FileStreamResult(memoryStream, "application/octet-stream")
        {
            FileDownloadName = "Debug_Info_" + identifierId + ".zip"
        };
    }
}
