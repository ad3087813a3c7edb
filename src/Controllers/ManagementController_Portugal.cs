/*
 * Serves the Portugal management endpoints, all behind authorization. The SAF-T export looks up
 * the client's Portugal fiscal module through the base class and has it write the audit data into
 * an in-memory stream. That stream is rewound and returned as a zip download. The validation
 * endpoint sends an uploaded audit zip to the SAF-T validator and returns the list of errors it
 * reports.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Implementation.Portugal;
using NorleZo.Fiscalisation.Implementation.Portugal.Saft;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;

namespace NorleZo.FiscalService.Base.Controllers
{
    [Route("/api/v1/management/portugal")]
    [Authorize]
    public class ManagementController_Portugal : BaseController
    {
        public ManagementController_Portugal(ILogger<ManagementController_Portugal> logger, ITrustedFiscalModuleService fiscalModuleCache)
            : base(logger, fiscalModuleCache)
        {}

        [HttpGet]
        [Route("{clientId}/saft")]
        public FileStreamResult ExportSaft([FromRoute]Guid clientId, [FromQuery][Required]string userId, [FromQuery][Required]DateTime fromDate, [FromQuery][Required]DateTime tillDate, [FromQuery][Required]bool isDaily)
        {
            // An empty GUID counts as a missing client id, so it is reported as
            // ArgumentNullException rather than as not found.
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            if (string.IsNullOrEmpty(userId)) throw new ArgumentNullException(nameof(userId));

            if (GetFiscalModuleImplementation<TrustedFiscalModulePortugal>(clientId, out TrustedFiscalModulePortugal module))
            {
                // Takes the first commercial-code identification. It is null when the client has
                // none, which leaves that segment of the file name empty.
                var identification = module.FiscalClient.CompanyIdentification.Where(f => f.Type == Fiscalisation.Configuration.CompanyIdentification.IdentificationType.CommercialCode).FirstOrDefault()?.Identification;

                var ms = new MemoryStream();
                // The module fills the stream itself, so the stream is left positioned at its end
                // and must be rewound before it is returned.
                module.ExportSaft(ms, userId, fromDate, tillDate, isDaily, false);

                //Required for Stream FileStreamResult
                ms.Seek(0, SeekOrigin.Begin);

                // FileStreamResult disposes the memory stream once the response has been written,
                // so it is not wrapped in a using block. The timestamp in the name comes from the
                // server's local clock.
                return new FileStreamResult(ms, "application/octet-stream")
                {
                    FileDownloadName = $"SAF-T Cash Register_{identification ?? ""}_{DateTime.Now:yyyyMMddHHmmss}_1_1.zip",
                };
            }

            // Reached whenever the base helper reports that it found no Portugal module for this
            // client.
            throw new KeyNotFoundException($"Client with id '{clientId}' not found.");
        }

        [Route("saft/validate")]
        [HttpPost]
        public List<ValidationError> ValidateAuditFile(IFormFile zipFile)
        {
            if (zipFile == null) throw new ArgumentNullException(nameof(zipFile));            

            // The validator is given the platform-specific time zone from the Portugal module
            // together with the uploaded zip stream.
            var timeZoneInfo = TrustedFiscalModulePortugal.GetTimeZoneInfoForPlatform(false);
            var errors = PortugalSaftValidator.ValidateAuditFile(zipFile.OpenReadStream(), timeZoneInfo, null);

            return errors;
        }
    }
}
