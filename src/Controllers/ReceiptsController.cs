/*
 * Declares two receipt-upload endpoints in an abstract base, so they are served only through
 * derived controllers. Both check their inputs, look up the client's fiscal module through the
 * cache and stream the uploaded file to it. One overload takes JSON metadata from a form field,
 * and the other takes a document GUID from the route. The string returned by the module is passed
 * straight back to the caller.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Fiscalisation.Model.Receipts;
using Newtonsoft.Json;
using System;

namespace NorleZo.FiscalService.Base.Controllers
{
    [Route("/api/v1/receipts")]
    public abstract class ReceiptsController : BaseController
    {
        protected ReceiptsController(ILogger<ReceiptsController> logger, ITrustedFiscalModuleService fiscalModuleCache)
            : base(logger, fiscalModuleCache)
        {

        }

        [HttpPost]
        [Route("{clientId}")]
        public string UploadReceipt([FromRoute] Guid clientId, IFormFile file, [FromForm] string receiptMetaData)
        {
            // An empty GUID is treated as a missing client id.
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (file == null) throw new ArgumentNullException(nameof(file));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
            // An unknown client comes out as ArgumentOutOfRangeException here, not as the
            // KeyNotFoundException used elsewhere.
            if (module == null) throw new ArgumentOutOfRangeException(nameof(clientId), $"Client with id {clientId} not found.");

            // The metadata form field is deserialized into ReceiptMetaData. The file stream is
            // disposed once the upload call returns, so the module must finish reading it inside
            // that call.
            using (var stream = file.OpenReadStream())
                return module.UploadDigitalReceipt(stream, JsonConvert.DeserializeObject<ReceiptMetaData>(receiptMetaData));
        }

        /// <summary>
        /// The extra route segment keeps this overload apart from the metadata overload on the same
        /// base route.
        /// </summary>
        [HttpPost]
        [Route("{clientId}/{documentGuid}")]
        public string UploadReceipt([FromRoute] Guid clientId, IFormFile file, [FromRoute] Guid documentGuid)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (file == null) throw new ArgumentNullException(nameof(file));
            // An empty document GUID is rejected before the module is looked up.
            if (documentGuid == Guid.Empty) throw new ArgumentNullException(nameof(documentGuid));

            var module = FiscalModuleCache.GetTrustedFiscalModule(clientId, "", "", false);
            if (module == null) throw new ArgumentOutOfRangeException(nameof(clientId), $"Client with id {clientId} not found.");

            using (var stream = file.OpenReadStream())
                return module.UploadDigitalReceipt(stream, documentGuid);
        }
    }
}
