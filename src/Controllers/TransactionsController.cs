using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Crypto;
using NorleZo.Fiscalisation.Implementation;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.AuditLog;
using NorleZo.Fiscalisation.Model.Document;
using NorleZo.Fiscalisation.Storage;
using System.ComponentModel.DataAnnotations;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Every action below needs an authenticated caller. Each one resolves the fiscal module for
    /// the client id it is given, so a caller can reach any client whose id it knows.
    /// </summary>
    [Route("/api/v1/transactions")]
    [Authorize()]
    public class TransactionsController : BaseController
    {
        /// <summary>
        /// The module service hands out one module per client id. All actions work through the
        /// module it returns instead of holding their own state.
        /// </summary>
        public TransactionsController(ILogger<TransactionsController> logger, ITrustedFiscalModuleService fiscalModuleCache) : base(logger, fiscalModuleCache)
        {
        }

        /// <summary>
        /// Create a new document. This could be the first step before storing a document to the FiscalPrinterService to guarantee a unique fiscal printer number for the document. When you already have all needed information to create a new document, better use the process "StoreDocument" instead.
        /// </summary>
        [HttpPut]
        [Route("createDocument")]
        public FiscalResponse CreateDocument([FromQuery] Guid uniqueClientId, [FromQuery] DocumentType documentType, [FromQuery] Guid? documentGuid = null)
        {
            // An empty id is rejected before the lookup, so the module service never sees
            // Guid.Empty.
            if (uniqueClientId == Guid.Empty) throw new ArgumentNullException(nameof(uniqueClientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(uniqueClientId);

            // A null documentGuid is passed through unchanged, and the module decides how to
            // handle it.
            return module.CreateDocument(documentType, documentGuid);
        }

        /// <summary>
        /// Store a document. This could be the main process to be called from external applications.
        /// </summary>
        [HttpPost]
        [Route("storeDocument")]
        public FiscalResponse StoreDocument([FromBody] Document document)
        {
            // Both checks run before the lookup, because the client id comes from inside the body.
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.UniqueClientId == Guid.Empty) throw new ArgumentException("UniqueClientId must not be empty");

            var module = FiscalModuleCache.GetTrustedFiscalModule(document.UniqueClientId);

            return module.StoreDocument(document);
        }

        /// <summary>
        /// Store a cancel document. This could be the main process to be called from external applications.
        /// </summary>
        [HttpPost]
        [Route("cancelDocument")]
        public FiscalResponse CancelDocument([FromBody] Document document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.UniqueClientId == Guid.Empty) throw new ArgumentException("UniqueClientId must not be empty");

            var module = FiscalModuleCache.GetTrustedFiscalModule(document.UniqueClientId);

            // Cancellation goes through the same body shape as storing. The module, not this
            // action, decides what makes the document a cancel.
            return module.CancelDocument(document);
        }

        /// <summary>
        /// Fetches the guid of stored documents with error flag set.
        /// </summary>
        [HttpGet]
        [Route("errorDocuments/{clientId}")]
        public List<Guid> GetErrorDocuments([FromRoute] Guid clientId, [FromQuery] bool onlyAsync)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            TrustedFiscalModule module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            return module.GetErrorDocuments(onlyAsync);
        }

        /// <summary>
        /// Cancel an error document.
        /// </summary>
        [HttpDelete]
        [Route("errorDocuments/{clientId}/{documentGuid}")]
        public void CancelErrorDocument([FromRoute] Guid clientId, [FromRoute] Guid documentGuid)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));

            TrustedFiscalModule module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            module.CancelErrorDocument(documentGuid);
        }

        /// <summary>
        /// Store a reprint document for a previously stored document.
        /// The reason must be given for each reprint.
        /// </summary>
        [HttpPut]
        [Route("reprintDocument/{clientId}/{documentGuid}")]
        public FiscalResponse ReprintDocument([FromRoute] Guid clientId, [FromRoute] Guid documentGuid, [FromBody] User user, [FromQuery] string reason, [FromQuery] int daysBack = -1, [FromQuery] ReprintType? reprintType = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));
            if (user == null) throw new ArgumentNullException(nameof(user));

            TrustedFiscalModule module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            // daysBack and reprintType are forwarded unchanged, including the default of -1. The
            // reason is not checked here even though the summary requires one.
            return module.ReprintDocument(documentGuid, user, reason, daysBack, reprintType);
        }

        /// <summary>
        /// Store a reprint document for a previously stored document.
        /// The reason must be given for each reprint.
        /// </summary>
        [HttpPut]
        [Route("reprintDocument")]
        public FiscalResponse ReprintDocument([FromBody] Document document, [FromQuery] string reason, [FromQuery] ReprintType? reprintType = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.UniqueClientId == Guid.Empty) throw new ArgumentException("UniqueClientId must not be empty");

            var module = FiscalModuleCache.GetTrustedFiscalModule(document.UniqueClientId);

            // This overload takes the whole document instead of a stored id, so the client id is
            // read from the body.
            return module.ReprintDocument(document, reason, reprintType);
        }

        /// <summary>
        /// Reverses a previously stored document, e.g. to cancel a returns document.
        /// We need this if we want to cancel a return created with older format version and must increase the receipt numbers for every document type.
        /// With a recent version, the cancellation will be transmitted automatically!
        /// </summary>
        [HttpPost]
        [Route("revertDocument")]
        public Document RevertDocument([FromBody] Document document)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));

            // This is a static call with no client lookup, so UniqueClientId is not checked. The
            // reverted document is returned to the caller and is not stored by this action.
            return TrustedFiscalModule.RevertDocument(document);
        }

        /// <summary>
        /// Validate a given document.
        /// </summary>
        [HttpPost]
        [Route("validateDocument")]
        public List<DocumentValidationError> ValidateDocument([FromBody] Document document, [FromQuery] bool cancelledDocument = false, [FromQuery] bool reprintDocument = false, [FromQuery] ReprintType? reprintType = null)
        {
            if (document == null) throw new ArgumentNullException(nameof(document));
            if (document.UniqueClientId == Guid.Empty) throw new ArgumentException("UniqueClientId must not be empty");
            // A validation run checks either the cancel rules or the reprint rules, never both at
            // once.
            if (cancelledDocument && reprintDocument) throw new ArgumentException("It is not allowed to use cancelledDocument and reprintDocument = true at the same call.");

            var module = FiscalModuleCache.GetTrustedFiscalModule(document.UniqueClientId);

            return module.ValidateDocument(document, cancelledDocument, reprintDocument, reprintType);
        }

        /// <summary>
        /// Validate a given document.
        /// </summary>
        [HttpPost]
        [Route("validateDocumentString")]
        public List<DocumentValidationError> ValidateDocumentJsonString([FromBody] string documentString)
        {
            if (string.IsNullOrEmpty(documentString)) throw new ArgumentNullException(nameof(documentString));

            try
            {
                // A body of literal JSON null yields null here. ValidateDocument then throws, and
                // the catch below turns that into a validation error instead of a failed request.
                Document? document = JsonConvert.DeserializeObject<Document>(documentString);
                // This calls the action method directly, so its argument checks apply and
                // reprintType stays null.
                return ValidateDocument(document!, false, false);
            }
            catch (Exception ex)
            {
                // Any failure, whether a parse error or a thrown argument check, comes back as a
                // single Header-level error. The error carries the full exception text and names
                // JsonConverter as its source.
                var result = new List<DocumentValidationError>();
                result.Add(new DocumentValidationError(Common.Validation.ErrorLevel.Error, Fiscalisation.Model.Document.DocumentLevel.Header, ex.ToString(), "JsonConverter"));
                return result;
            }
        }

        /// <summary>
        /// Generate a new start document for the fiscal obligation.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/start")]
        public Document GetStartDocument([FromRoute] Guid clientId, [FromQuery] DateTime? bookDate = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            // Only the book date is supplied. A null bookDate and the null second argument are
            // left to the module to resolve.
            return module.GetStartDocument(bookDate, null);
        }

        #region Printer commands

        /// <summary>
        /// This prints a text at every Customer Displays, that are connected to the fiscal printer.
        /// </summary>
        /// <param name="clientId">the client id of the fiscal client.</param>
        /// <param name="line1">First line of the customer display.</param>
        /// <param name="line2">Second line of the customer display.</param>
        /// <param name="user">The user is optional, it can be used the audit log in the e-fiscal journal.</param>
        /// <exception cref="ArgumentNullException">If the client id is empty.</exception>
        /// <exception cref="KeyNotFoundException">If the fiscal client does not exist.</exception>
        [HttpPost]
        [Route("display/{clientId}")]
        public void DisplayText([FromRoute] Guid clientId, [FromQuery] string line1, [FromQuery] string line2, [FromBody] User? user = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            // The module is resolved and checked for null before the display call, so an unknown
            // client is reported as KeyNotFoundException.
            if(module == null) throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");

            module.DisplayText(line1, line2, user);
        }

        /// <summary>
        /// This opens the drawer of the printer, that is connected to the fiscal printer. If the drawer was already open, no event is stored.
        /// </summary>
        /// <param name="clientId">the client id of the fiscal client.</param>
        /// <param name="user">The user is optional, it can be used the audit log in the e-fiscal journal.</param>
        /// <exception cref="ArgumentNullException">If the client id is empty.</exception>
        /// <exception cref="KeyNotFoundException">If the fiscal client does not exist.</exception>
        [HttpPut]
        [Route("printer/{clientId}/openDrawer")]
        public void OpenDrawer([FromRoute] Guid clientId, [FromQuery] User user)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            if (module == null) throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");

            // The user comes from the query string here, unlike DisplayText, which reads it from
            // the body.
            module.OpenDrawer(user);
        }

        /// <summary>
        /// This gets the paper state of the printer, that is connected to the fiscal printer.
        /// </summary>
        /// <param name="clientId">the client id of the fiscal client.</param>
        /// <exception cref="ArgumentNullException">If the client id is empty.</exception>
        /// <exception cref="KeyNotFoundException">If the fiscal client does not exist.</exception>
        [HttpGet]
        [Route("printer/{clientId}/paperState")]
        public PaperState PrinterPaperState([FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            if (module == null) throw new KeyNotFoundException($"Fiscal client with id {clientId} does not exist.");

            // The paper state is read straight from the module implementation, without going
            // through a module-level call.
            return module.ModulImplementation.PrinterPaperState();
        }

        #endregion Printer commands

        /// <summary>
        /// Generates a base64 encoded QR code for use in reports.
        /// </summary>
        [HttpGet]
        [Route("getQrCodeBase64")]
        public string GetQrCodeBase64(string data, [FromQuery] int size = 3)
        {
            // Empty or null data returns an empty string without generating a QR code. The size
            // default of 3 is passed on unchanged.
            if (string.IsNullOrEmpty(data)) return string.Empty;
            return QrCode.GenerateQrCodeBase64(data, size);
        }

        /// <summary>
        /// Add a new audit log entry.
        /// </summary>
        [HttpPost]
        [Route("auditlog")]
        public StatusCodeResult AddAuditLog([FromBody] AuditLogEntry auditLogEntry)
        {
            if (auditLogEntry == null) throw new ArgumentNullException(nameof(auditLogEntry));
            // A signature supplied by the caller is refused, so any signature on a stored entry is
            // set by the module.
            if (!string.IsNullOrEmpty(auditLogEntry.Signature)) throw new ArgumentException("It is not allowed to set signature when adding audit log.");

            var module = FiscalModuleCache.GetTrustedFiscalModule(auditLogEntry.UniqueClientId);

            if (module == null) throw new InvalidOperationException($"Fiscal client with id {auditLogEntry.UniqueClientId} does not exist.");

            // asyncProcessed tells whether the entry was handled immediately or left for later. It
            // selects 202 Accepted for the deferred case and 200 OK otherwise.
            module.AddAuditLog(auditLogEntry, false, out bool asyncProcessed);

            if (asyncProcessed)
            {
                return StatusCode(StatusCodes.Status202Accepted);
            }
            else
            {
                return StatusCode(StatusCodes.Status200OK);
            }
        }

        /// <summary>
        /// Validate an audit log entry.
        /// </summary>
        [HttpPost]
        [Route("auditlog/validate")]
        public List<Common.Validation.ValidationError> ValidateAuditLog([FromBody] AuditLogEntry auditLogEntry)
        {
            if (auditLogEntry == null) throw new ArgumentNullException(nameof(auditLogEntry));

            var module = FiscalModuleCache.GetTrustedFiscalModule(auditLogEntry.UniqueClientId);

            if (module == null) throw new InvalidOperationException($"Fiscal client with id {auditLogEntry.UniqueClientId} does not exist.");

            // Validation returns the list of problems and does not add the entry to the log.
            return module.ValidateAuditLog(auditLogEntry);
        }

        /// <summary>
        /// Get the audit log.
        /// </summary>
        [HttpGet]
        [Route("auditlog/{clientId}")]
        public List<AuditLogEntry> GetAuditLog([FromRoute] Guid clientId, [FromQuery] DateTime? fromDate = null, [FromQuery] DateTime? tillDate = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            if (module == null) throw new InvalidOperationException($"Fiscal client with id {clientId} does not exist.");

            // Null dates are passed through, and the module decides what an open range means.
            return module.GetAuditLog(fromDate, tillDate);
        }

        /// <summary>
        /// Fetches a stored document by GUID.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/{documentGuid}")]
        public Document? GetDocument([FromRoute] Guid clientId, [FromRoute] Guid documentGuid, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            // If the module is null, null is returned. ASP.NET Core MVC turns a null object result
            // into 204 No Content by default, and the same applies to the other fetch actions
            // below.
            if (module != null)
            {
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocument(documentGuid, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Fetches a stored document by DocumentId.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/id/{documentId}")]
        public Document? GetDocument([FromRoute] Guid clientId, [FromRoute] string documentId, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (string.IsNullOrEmpty(documentId)) throw new ArgumentNullException(nameof(documentId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocument(documentId, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Fetches the last stored document.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/last")]
        public Document? GetLastDocument([FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                // true is passed to GetLastDocument. Its meaning is defined by the storage
                // provider.
                return module.FiscalStorageProvider.DocumentStorageProvider.GetLastDocument(true);
            }

            return null;
        }

        /// <summary>
        /// Fetches a stored document by FiscalDocumentNr.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/fid/{fiscalDocumentNr}")]
        public Document? GetDocument([FromRoute] Guid clientId, [FromRoute] int fiscalDocumentNr, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocument(fiscalDocumentNr, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Fetches the fiscal response of a stored document by GUID.
        /// The result might be empty if the processing of the document is still not done.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/{documentGuid}/response")]
        public FiscalResponse? GetDocumentResponse([FromRoute] Guid clientId, [FromRoute] Guid documentGuid, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                // A null result can also mean the document is still being processed, not only that
                // it is absent.
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocumentResponse(documentGuid, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Fetches the fiscal response of a stored document by DocumentId.
        /// The result might be empty if the processing of the document is still not done.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/id/{documentId}/response")]
        public FiscalResponse? GetDocumentResponse([FromRoute] Guid clientId, [FromRoute] string documentId, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (string.IsNullOrEmpty(documentId)) throw new ArgumentNullException(nameof(documentId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocumentResponse(documentId, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Fetches the fiscal response of a stored document by FiscalDocumentNr.
        /// The result might be empty if the processing of the document is still not done.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}/fid/{fiscalDocumentNr}/response")]
        public FiscalResponse? GetDocumentResponse([FromRoute] Guid clientId, [FromRoute] int fiscalDocumentNr, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                return module.FiscalStorageProvider.DocumentStorageProvider.GetDocumentResponse(fiscalDocumentNr, daysBack);
            }

            return null;
        }

        /// <summary>
        /// Checks if the document exists.
        /// </summary>
        [HttpHead]
        [Route("document/{clientId}/id/{documentId}")]
        public ActionResult DocumentExists([FromRoute] Guid clientId, [FromRoute] string documentId, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (string.IsNullOrEmpty(documentId)) throw new ArgumentNullException(nameof(documentId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                // This maps the lookup to status codes: 200 when the document exists, 404 when it
                // does not, and 400 when no module was resolved.
                return module.FiscalStorageProvider.DocumentStorageProvider.DocumentExists(documentId, daysBack) ? Ok() : NotFound();
            }

            return BadRequest();
        }

        /// <summary>
        /// Checks if the document exists.
        /// </summary>
        [HttpHead]
        [Route("document/{clientId}/{documentGuid}")]
        public ActionResult DocumentExists([FromRoute] Guid clientId, [FromRoute] Guid documentGuid, [FromQuery] int daysBack = -1)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (module != null)
            {
                // This overload maps the lookup to 200 when the document exists, 404 when it does
                // not, and 400 when no module was resolved.
                return module.FiscalStorageProvider.DocumentStorageProvider.DocumentExists(documentGuid, daysBack) ? Ok() : NotFound();
            }

            return BadRequest();
        }

        /// <summary>
        /// Fetch multiple documents and responses at once.
        /// </summary>
        [HttpGet]
        [Route("document/{clientId}")]
        public IEnumerable<StoredDocumentFull> FetchDocuments([FromRoute] Guid clientId, [Required][FromQuery] DateTimeOffset fromDate, [Required][FromQuery] DateTimeOffset tillDate, [FromQuery][Range(0, int.MaxValue)] int pageOffset = 0, [FromQuery][Range(1, int.MaxValue)] int pageSize = 50)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId);

            // Both BookDate bounds are inclusive. The response for each document is looked up by
            // its DocumentId only when the sequence is enumerated, which happens at serialization.
            IEnumerable<StoredDocument> documentList = module.FiscalStorageProvider.DocumentStorageProvider.GetActualDocuments()
                .Where(a => a.BookDate >= fromDate && a.BookDate <= tillDate)
                .Select(a => new StoredDocument { Document = a, FiscalResponse = module.FiscalStorageProvider.DocumentStorageProvider.GetDocumentResponse(a.DocumentId) });

            // The stored documents are queried with the offsets converted to server local time and
            // materialised at once. The actual documents above stay lazy.
            List<StoredDocument> requestedDocuments = module.FiscalStorageProvider.DocumentStorageProvider.FetchStoredDocuments(fromDate.LocalDateTime, tillDate.LocalDateTime).ToList();

            // Union drops duplicates according to StoredDocument equality before paging.
            // pageOffset counts pages, not items: offset 2 with size 50 skips 100 entries and
            // returns entries 101 to 150.
            return documentList.Union(requestedDocuments).Skip(pageOffset * pageSize).Take(pageSize).Select(s => new StoredDocumentFull(s.Document, s.FiscalResponse, module.FiscalClient));
        }
    }
}
