// Stand-in for the maker's fiscalisation library, which can't be had: the storage of one client's
// documents, responses and audit log, as JSON files in the client's folder, read back on start.
using Newtonsoft.Json;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.AuditLog;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation.Storage
{
    public class FiscalStorageProvider
    {
        public FiscalStorageProvider(string folder)
        {
            Folder = Directory.CreateDirectory(folder).FullName;
            DocumentStorageProvider = new DocumentStorageProvider(Path.Combine(Folder, "documents.json"));
            AuditLog = Load<List<AuditLogEntry>>(AuditLogFile);
        }

        public string Folder { get; }

        public DocumentStorageProvider DocumentStorageProvider { get; }

        public List<AuditLogEntry> AuditLog { get; }

        private string AuditLogFile => Path.Combine(Folder, "auditlog.json");

        public void SaveAuditLog() => File.WriteAllText(AuditLogFile, JsonConvert.SerializeObject(AuditLog, Formatting.Indented));

        /// <summary>
        /// A sub folder of the client's folder, made when missing.
        /// </summary>
        public string GetFolder(string name) => Directory.CreateDirectory(Path.Combine(Folder, name)).FullName;

        internal static T Load<T>(string file) where T : new()
            => File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file))! : new T();
    }

    public class DocumentStorageProvider
    {
        private readonly string file;

        public DocumentStorageProvider(string file)
        {
            this.file = file;
            var stored = FiscalStorageProvider.Load<DocumentStorageProvider.Contents>(file);
            Documents = stored.Documents;
            ReservedNumbers = stored.ReservedNumbers;
        }

        /// <summary>
        /// Every stored document with its response, in the order they were stored.
        /// </summary>
        public List<StoredDocument> Documents { get; }

        /// <summary>
        /// Fiscal numbers that CreateDocument reserved for documents not yet stored.
        /// </summary>
        public Dictionary<Guid, int> ReservedNumbers { get; }

        public void Save() => File.WriteAllText(file, JsonConvert.SerializeObject(new Contents { Documents = Documents, ReservedNumbers = ReservedNumbers }, Formatting.Indented));

        public int NextFiscalDocumentNr() => Documents.Select(d => d.FiscalResponse!.FiscalDocumentNr).Concat(ReservedNumbers.Values).DefaultIfEmpty(0).Max() + 1;

        /// <summary>
        /// The stored document with that guid, DocumentId or fiscal number, booked within daysBack
        /// days, or at any time for -1.
        /// </summary>
        public StoredDocument? GetStoredDocument(Guid documentGuid, int daysBack = -1) => Find(d => d.Document.DocumentGuid == documentGuid, daysBack);

        public StoredDocument? GetStoredDocument(string? documentId, int daysBack = -1) => Find(d => d.Document.DocumentId == documentId, daysBack);

        public StoredDocument? GetStoredDocument(int fiscalDocumentNr, int daysBack = -1) => Find(d => d.FiscalResponse!.FiscalDocumentNr == fiscalDocumentNr, daysBack);

        public Document? GetDocument(Guid documentGuid, int daysBack = -1) => GetStoredDocument(documentGuid, daysBack)?.Document;

        public Document? GetDocument(string documentId, int daysBack = -1) => GetStoredDocument(documentId, daysBack)?.Document;

        public Document? GetDocument(int fiscalDocumentNr, int daysBack = -1) => GetStoredDocument(fiscalDocumentNr, daysBack)?.Document;

        /// <summary>
        /// The document stored last; the flag is passed as true by every caller.
        /// </summary>
        public Document? GetLastDocument(bool includeStartDocument) => Documents.LastOrDefault()?.Document;

        public FiscalResponse? GetDocumentResponse(Guid documentGuid, int daysBack = -1) => GetStoredDocument(documentGuid, daysBack)?.FiscalResponse;

        public FiscalResponse? GetDocumentResponse(string? documentId, int daysBack = -1) => GetStoredDocument(documentId, daysBack)?.FiscalResponse;

        public FiscalResponse? GetDocumentResponse(int fiscalDocumentNr, int daysBack = -1) => GetStoredDocument(fiscalDocumentNr, daysBack)?.FiscalResponse;

        public bool DocumentExists(string documentId, int daysBack = -1) => GetDocument(documentId, daysBack) != null;

        public bool DocumentExists(Guid documentGuid, int daysBack = -1) => GetDocument(documentGuid, daysBack) != null;

        public IEnumerable<Document> GetActualDocuments() => Documents.Select(d => d.Document);

        public IEnumerable<StoredDocument> FetchStoredDocuments(DateTime fromDate, DateTime tillDate)
            => Documents.Where(d => d.Document.BookDate >= fromDate && d.Document.BookDate <= tillDate);

        private StoredDocument? Find(Func<StoredDocument, bool> predicate, int daysBack)
            => Documents.FirstOrDefault(d => predicate(d) && (daysBack < 0 || d.Document.BookDate >= DateTimeOffset.Now.AddDays(-daysBack)));

        private class Contents
        {
            public List<StoredDocument> Documents { get; set; } = new List<StoredDocument>();
            public Dictionary<Guid, int> ReservedNumbers { get; set; } = new Dictionary<Guid, int>();
        }
    }
}
