// Stand-in for the maker's fiscalisation library, which can't be had: the fiscal module of one
// client. It numbers, signs and stores the client's documents and audit log, and drives its printer.
using System.Security.Cryptography;
using Newtonsoft.Json;
using NorleZo.Common.Validation;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Crypto;
using NorleZo.Fiscalisation.Implementation;
using NorleZo.Fiscalisation.Implementation.Portugal;
using NorleZo.Fiscalisation.Licensing;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.AuditLog;
using NorleZo.Fiscalisation.Model.Document;
using NorleZo.Fiscalisation.Model.Receipts;
using NorleZo.Fiscalisation.Storage;

namespace NorleZo.Fiscalisation
{
    public class TrustedFiscalModule : TrustedFiscalModuleBase
    {
        private readonly ConfigurationProviderBase configurationProvider;
        private readonly TrustedFiscalModulePortugal portugal;

        public TrustedFiscalModule(FiscalClient fiscalClient, ConfigurationProviderBase configurationProvider)
            : base(fiscalClient, new FiscalStorageProvider(Path.Combine(configurationProvider.DataFolder, fiscalClient.UniqueClientId.ToString())), new PrinterDevice())
        {
            this.configurationProvider = configurationProvider;
            portugal = new TrustedFiscalModulePortugal(FiscalClient, FiscalStorageProvider, Printer);
        }

        /// <summary>
        /// The country implementation: a TrustedFiscalModulePortugal while the client is Portuguese,
        /// also after a move, else this module itself.
        /// </summary>
        public TrustedFiscalModuleBase ModulImplementation => FiscalClient.FiscalCountry == "PT" ? portugal : this;

        private DocumentStorageProvider Documents => FiscalStorageProvider.DocumentStorageProvider;

        public void SetCloudCredentials(string cloudApiKey, string cloudApiSecret)
        {
            CloudApiKey = portugal.CloudApiKey = cloudApiKey;
            CloudApiSecret = portugal.CloudApiSecret = cloudApiSecret;
        }

        /// <summary>
        /// A NullReceipt for this client, booked at bookDate or now.
        /// </summary>
        public Document GetStartDocument(DateTime? bookDate, User? user)
        {
            var documentGuid = Guid.NewGuid();
            return new Document
            {
                UniqueClientId = FiscalClient.UniqueClientId,
                DocumentGuid = documentGuid,
                DocumentId = documentGuid.ToString(),
                DocumentType = DocumentType.NullReceipt,
                BookDate = bookDate.HasValue ? new DateTimeOffset(bookDate.Value) : DateTimeOffset.Now,
                User = user
            };
        }

        public FiscalResponse InitializeClient(Document startDocument)
        {
            if (FiscalClient.FiscalClientState != FiscalClientState.NotInitialized) throw new InvalidOperationException("The client is already initialized.");
            SetState(FiscalClientState.Initialized);
            return StoreDocument(startDocument);
        }

        public FiscalResponse DecommissionClient(Document endDocument)
        {
            var response = StoreDocument(endDocument);
            SetState(FiscalClientState.Disabled);
            return response;
        }

        /// <summary>
        /// Reserves the next fiscal number for the document guid, or for a new one; StoreDocument
        /// then uses it.
        /// </summary>
        public FiscalResponse CreateDocument(DocumentType documentType, Guid? documentGuid)
        {
            var guid = documentGuid ?? Guid.NewGuid();
            lock (Documents)
            {
                if (Documents.DocumentExists(guid)) throw new InvalidOperationException($"Document {guid} is already stored.");
                if (!Documents.ReservedNumbers.TryGetValue(guid, out var number)) Documents.ReservedNumbers[guid] = number = Documents.NextFiscalDocumentNr();
                Documents.Save();
                return new FiscalResponse { DocumentGuid = guid, FiscalDocumentNr = number, FiscalTime = DateTimeOffset.Now };
            }
        }

        /// <summary>
        /// Validates, numbers, signs and stores the document; one with validation errors is stored
        /// with them, and so flagged as an error document.
        /// </summary>
        public FiscalResponse StoreDocument(Document document)
        {
            if (document.DocumentGuid == Guid.Empty) document.DocumentGuid = Guid.NewGuid();
            return Store(document, ValidateDocument(document, false, false));
        }

        /// <summary>
        /// Stores the reversal of the stored document with the guid, and marks that one cancelled.
        /// </summary>
        public FiscalResponse CancelDocument(Document document)
        {
            var stored = Documents.GetStoredDocument(document.DocumentGuid);
            if (stored == null || stored.FiscalResponse!.Cancelled) throw new InvalidOperationException($"Document {document.DocumentGuid} is not stored or already cancelled.");
            var response = Store(RevertDocument(stored.Document), new List<DocumentValidationError>());
            stored.FiscalResponse.Cancelled = true;
            Documents.Save();
            return response;
        }

        /// <summary>
        /// The guids of flagged documents not yet cancelled; all processing is synchronous, so none
        /// is async.
        /// </summary>
        public List<Guid> GetErrorDocuments(bool onlyAsync)
            => Documents.Documents.Where(d => !onlyAsync && d.FiscalResponse!.HasErrors && !d.FiscalResponse.Cancelled).Select(d => d.Document.DocumentGuid).ToList();

        public void CancelErrorDocument(Guid documentGuid)
        {
            if (!GetErrorDocuments(false).Contains(documentGuid)) throw new InvalidOperationException($"Document {documentGuid} is no error document.");
            CancelDocument(Documents.GetDocument(documentGuid)!);
        }

        /// <summary>
        /// Counts a reprint of the stored document, booked within daysBack days or at any time for -1,
        /// and logs it with the user and the reason.
        /// </summary>
        public FiscalResponse ReprintDocument(Guid documentGuid, User? user, string reason, int daysBack, ReprintType? reprintType)
        {
            if (string.IsNullOrEmpty(reason)) throw new ArgumentNullException(nameof(reason));
            var stored = Documents.GetStoredDocument(documentGuid, daysBack) ?? throw new KeyNotFoundException($"Document {documentGuid} is not stored.");
            stored.FiscalResponse!.ReprintCount++;
            Documents.Save();
            Log(user, $"Reprint of document {stored.Document.DocumentId}: {reason}");
            return stored.FiscalResponse;
        }

        public FiscalResponse ReprintDocument(Document document, string reason, ReprintType? reprintType)
            => ReprintDocument(document.DocumentGuid, document.User, reason, -1, reprintType);

        /// <summary>
        /// A copy of the document under a new guid, with every quantity, gross value and payment
        /// amount negated.
        /// </summary>
        public static Document RevertDocument(Document document)
        {
            var reversal = JsonConvert.DeserializeObject<Document>(JsonConvert.SerializeObject(document))!;
            reversal.DocumentGuid = Guid.NewGuid();
            reversal.Positions.ForEach(p => (p.Quantity, p.GrossValue) = (-p.Quantity, -p.GrossValue));
            reversal.Payments.ForEach(p => p.Amount = -p.Amount);
            return reversal;
        }

        public List<DocumentValidationError> ValidateDocument(Document document, bool cancelledDocument, bool reprintDocument, ReprintType? reprintType = null)
        {
            var errors = new List<DocumentValidationError>();
            void Check(bool valid, DocumentLevel level, string text)
            {
                if (!valid) errors.Add(new DocumentValidationError(ErrorLevel.Error, level, text, nameof(ValidateDocument)));
            }
            Check(document.UniqueClientId == FiscalClient.UniqueClientId, DocumentLevel.Header, "The document belongs to another client.");
            Check(!string.IsNullOrEmpty(document.DocumentId), DocumentLevel.Header, "DocumentId is missing.");
            Check(document.DocumentType != DocumentType.Receipt || document.Positions.Count > 0, DocumentLevel.Position, "A receipt needs a position.");
            Check(document.Payments.Sum(p => p.Amount) == document.Positions.Sum(p => p.GrossValue), DocumentLevel.Payment, "The payments do not sum to the gross values of the positions.");
            var stored = Documents.GetStoredDocument(document.DocumentGuid);
            if (cancelledDocument) Check(stored != null && !stored.FiscalResponse!.Cancelled, DocumentLevel.Header, "The document is not stored or already cancelled.");
            if (reprintDocument) Check(stored != null, DocumentLevel.Header, "The document is not stored.");
            return errors;
        }

        /// <summary>
        /// Validates, stamps, signs and stores the entry; processing is synchronous, so asyncProcessed
        /// is always false.
        /// </summary>
        public void AddAuditLog(AuditLogEntry auditLogEntry, bool processAsync, out bool asyncProcessed)
        {
            var errors = ValidateAuditLog(auditLogEntry);
            if (errors.Count > 0) throw new ArgumentException(string.Join(" ", errors.Select(e => e.Text)));
            lock (FiscalStorageProvider.AuditLog)
            {
                auditLogEntry.Time = DateTime.Now;
                auditLogEntry.Signature = HashChain.Sign(FiscalStorageProvider.AuditLog.LastOrDefault()?.Signature, auditLogEntry);
                FiscalStorageProvider.AuditLog.Add(auditLogEntry);
                FiscalStorageProvider.SaveAuditLog();
            }
            asyncProcessed = false;
        }

        public List<ValidationError> ValidateAuditLog(AuditLogEntry auditLogEntry)
        {
            var errors = new List<ValidationError>();
            if (auditLogEntry.UniqueClientId != FiscalClient.UniqueClientId) errors.Add(new ValidationError(ErrorLevel.Error, "The entry belongs to another client.", nameof(AuditLogEntry.UniqueClientId)));
            if (string.IsNullOrEmpty(auditLogEntry.Text)) errors.Add(new ValidationError(ErrorLevel.Error, "Text is missing.", nameof(AuditLogEntry.Text)));
            return errors;
        }

        /// <summary>
        /// The entries stamped from fromDate to tillDate, both included; a missing end is open.
        /// </summary>
        public List<AuditLogEntry> GetAuditLog(DateTime? fromDate, DateTime? tillDate)
            => FiscalStorageProvider.AuditLog.Where(e => (fromDate == null || e.Time >= fromDate) && (tillDate == null || e.Time <= tillDate)).ToList();

        public void DisplayText(string line1, string line2, User? user)
        {
            Printer.Display(line1, line2);
            Log(user, $"Display: {line1} / {line2}");
        }

        /// <summary>
        /// Opens the drawer; an entry is logged only when it was closed.
        /// </summary>
        public void OpenDrawer(User user)
        {
            if (Printer.OpenDrawer()) Log(user, "Drawer opened.");
        }

        /// <summary>
        /// A short id derived from the client id, stored on the client; the same on every call.
        /// </summary>
        public string ActivateGlobalShortId()
        {
            FiscalClient.GlobalShortId = Convert.ToHexString(SHA256.HashData(FiscalClient.UniqueClientId.ToByteArray()))[..8];
            configurationProvider.SaveClient(FiscalClient);
            return FiscalClient.GlobalShortId;
        }

        /// <summary>
        /// The licence key that the licence server issues for this client; an empty one when refused.
        /// </summary>
        public string UpdateLicense(string cloudApiKey, string cloudApiSecret, bool onlyIfNeeded)
            => LicenseServer.RequestLicenseKey(FiscalClient, cloudApiKey, cloudApiSecret);

        /// <summary>
        /// Stores the receipt file with its metadata and returns the receipt's id.
        /// </summary>
        public string UploadDigitalReceipt(Stream receipt, ReceiptMetaData receiptMetaData)
        {
            var receiptId = Guid.NewGuid().ToString();
            var folder = FiscalStorageProvider.GetFolder("receipts");
            using (var file = File.Create(Path.Combine(folder, receiptId))) receipt.CopyTo(file);
            File.WriteAllText(Path.Combine(folder, receiptId + ".json"), JsonConvert.SerializeObject(receiptMetaData));
            return receiptId;
        }

        public string UploadDigitalReceipt(Stream receipt, Guid documentGuid)
        {
            if (!Documents.DocumentExists(documentGuid)) throw new KeyNotFoundException($"Document {documentGuid} is not stored.");
            return UploadDigitalReceipt(receipt, new ReceiptMetaData { DocumentGuid = documentGuid });
        }

        public List<DebugInfoWriter.DebugInfoModel> GetDebugInfoModels()
        {
            string Count(string folder, string pattern) => Directory.GetFiles(FiscalStorageProvider.GetFolder(folder), pattern).Length.ToString();
            return new List<DebugInfoWriter.DebugInfoModel>
            {
                new("UniqueClientId", FiscalClient.UniqueClientId.ToString()),
                new("FiscalCountry", FiscalClient.FiscalCountry ?? ""),
                new("FiscalClientState", FiscalClient.FiscalClientState.ToString()),
                new("Documents", Documents.Documents.Count.ToString()),
                new("ErrorDocuments", GetErrorDocuments(false).Count.ToString()),
                new("AuditLogEntries", FiscalStorageProvider.AuditLog.Count.ToString()),
                new("Receipts", Count("receipts", "*.json")),
                new("Certificates", Count("certificates", "*.pfx")),
                new("LastFiscalDocumentNr", Documents.Documents.LastOrDefault()?.FiscalResponse?.FiscalDocumentNr.ToString() ?? ""),
                new("GlobalShortId", FiscalClient.GlobalShortId ?? ""),
                new("CloudCredentials", CloudApiKey != "" && CloudApiSecret != "" ? "present" : "missing")
            };
        }

        public void ExportDebugInfo(Stream stream, string identifierId) => DebugInfoWriter.Write(stream, identifierId, GetDebugInfoModels(), FiscalClient);

        private void SetState(FiscalClientState state)
        {
            FiscalClient.FiscalClientState = state;
            configurationProvider.SaveClient(FiscalClient);
        }

        private void Log(User? user, string text) => AddAuditLog(new AuditLogEntry { UniqueClientId = FiscalClient.UniqueClientId, User = user, Text = text }, false, out _);

        private FiscalResponse Store(Document document, List<DocumentValidationError> validationErrors)
        {
            if (FiscalClient.FiscalClientState != FiscalClientState.Initialized) throw new InvalidOperationException("Documents are stored only while the client is initialized.");
            lock (Documents)
            {
                if (Documents.DocumentExists(document.DocumentGuid)) throw new InvalidOperationException($"Document {document.DocumentGuid} is already stored.");
                var response = new FiscalResponse
                {
                    DocumentGuid = document.DocumentGuid,
                    FiscalDocumentNr = Documents.ReservedNumbers.Remove(document.DocumentGuid, out var reserved) ? reserved : Documents.NextFiscalDocumentNr(),
                    FiscalTime = DateTimeOffset.Now,
                    Signature = HashChain.Sign(Documents.Documents.LastOrDefault()?.FiscalResponse?.Signature, document),
                    ValidationErrors = validationErrors
                };
                Documents.Documents.Add(new StoredDocument { Document = document, FiscalResponse = response });
                Documents.Save();
                return response;
            }
        }
    }
}
